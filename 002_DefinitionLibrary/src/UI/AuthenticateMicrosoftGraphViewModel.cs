/*
 * Microsoft-specific authentication view model that only customizes the window title and refreshes
 * the bound log text whenever the authentication context reports a log line.
 */
using DefinitionLibrary.MicrosoftGraph;
using DefinitionLibrary.Shared;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Windows.Documents;

namespace DefinitionLibrary.UI
{
    public class AuthenticateMicrosoftGraphViewModel : AuthenticateViewModelBase
    {
        public override string Title
        {
            get
            {
                // With label "Work" the title is "Authenticate with Microsoft (Work)"; a null or
                // empty label drops the parentheses.
                if (!string.IsNullOrEmpty(label))
                {
                    return $"Authenticate with Microsoft ({label})";
                }

                return $"Authenticate with Microsoft";
            }
        }

        public AuthenticateMicrosoftGraphViewModel(IMicrosoftGraphAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label)
                        : base(authContext, locations, label)
        {
            //Implicit Subscribe to Authenticate logs
            updateLogOnUi = (Action<string>)((l) => {
                // The log line itself is ignored here; AuthLog rebuilds the whole text from the
                // context's stored logs.
                OnPropertyChanged("AuthLog");
            });
        }
    }
}
