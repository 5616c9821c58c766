/*
 * Defines the argument objects passed with events raised by the location and authentication editor
 * windows. Each one just holds the values given to its constructor or, for
 * RemoveLocationWindowArgs, to its public setter.
 */
using DefinitionLibrary.Shared;

using System;
using System.Collections.Generic;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Carries the context and URI wording in the same shape that AddLocationWindow's constructor
    /// takes them.
    /// </summary>
    internal class AddNewUrlWindowArgs : EventArgs
    {
        public IAuthenticationContext AuthContext { get; private set; }

        public string UriDescriptor { get; private set; }

        public string UriToolTip { get; private set; }

        public AddNewUrlWindowArgs(IAuthenticationContext authContext, string uriDescriptor, string uriToolTip)
        {
            this.AuthContext = authContext;
            this.UriDescriptor = uriDescriptor;
            this.UriToolTip = uriToolTip;
        }
    }

    /// <summary>
    /// Carries the same list-of-pairs type that AddAuthContextWindow receives as
    /// existingClientInfo.
    /// </summary>
    internal class AddNewConnectionGroupWindowArgs : EventArgs
    {
        public List<Tuple<string, string>> existingClientInfo { get; private set; }

        public AddNewConnectionGroupWindowArgs(List<Tuple<string, string>> existingClientInfo)
        {
            this.existingClientInfo = existingClientInfo;
        }
    }

    internal class RemoveLocationWindowArgs : EventArgs
    {
        public IRemoteStorageLocation Location { get; set; }
    }

    /// <summary>
    /// Unlike the other classes here it does not derive from EventArgs. AddAuthContextViewModel
    /// raises it with null locations and its ConnectionLabel as the label, and AddAuthContextWindow
    /// reads only authContext.
    /// </summary>
    internal class AuthenticateWindowArgs
    {
        public IAuthenticationContext authContext { get; private set; }

        public List<IRemoteStorageLocation> locations { get; private set; }

        public string label { get; private set; }

        public AuthenticateWindowArgs(
            IAuthenticationContext authContext,
            List<IRemoteStorageLocation> locations,
            string label)
        {
            this.authContext = authContext;
            this.locations = locations;
            this.label = label;
        }
    }

    internal class DiscoverLocationsWindowArgs : EventArgs
    {
        public IAuthenticationContext AuthContext { get; private set; }

        public string UriDescriptor { get; private set; }

        public string UriToolTip { get; private set; }

        public List<string> CurrentUrls { get; private set; }

        public DiscoverLocationsWindowArgs(IAuthenticationContext authContext, string uriDescriptor, string uriToolTip, List<string> currentUrls)
        {
            this.AuthContext = authContext;
            this.UriDescriptor = uriDescriptor;
            this.UriToolTip = uriToolTip;
            this.CurrentUrls = currentUrls;
        }
    }
}
