/*
 * Pulls a base64 algorithm string out of a Hops component on a Grasshopper canvas. It first reads
 * the algo field from the JSON IO request stored on the component's HTTP record, and otherwise
 * falls back to the record's schema. Members are reached through dynamic binding, and any failure
 * yields false.
 */
using System;
using System.Xml.Linq;
using DefinitionLibrary.MicrosoftGraph;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Input;
using Rhino.Runtime;
using Rhino.UI;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace DefinitionLibrary
{
    public static partial class Extensions
    {
        /// <summary>
        /// Try parsing a Hops Schema; thus far will not support Server Docker Schema.
        /// </summary>
        public static bool ExtractHopsSchemaAlgoBase64(this IGH_DocumentObject obj, out string algoBase64)
        {
            algoBase64 = null;

            // Objects that IsHops rejects return false here, so the cast below only runs for
            // accepted objects.
            if (!IsHops(obj)) return false;

            var hops = (GH_Component)obj;


            try
            {
                // Dynamic binding resolves HTTPRecord at runtime, so a missing member throws and
                // is swallowed by the catch below.
                dynamic hopsComponent = hops;

                if (hopsComponent.HTTPRecord != null)
                {
                    if (!string.IsNullOrEmpty(hopsComponent.HTTPRecord.IORequest))
                    {
                        IoRequest parsedIoRequest = DeserialiseIoRequestFromJson(hopsComponent.HTTPRecord.IORequest);
                        if (parsedIoRequest is not null && parsedIoRequest.Content is not null && !string.IsNullOrEmpty(parsedIoRequest.Content.algo))
                        {
                            algoBase64 = parsedIoRequest.Content.algo;
                            return true;
                        }

                    }
                    else if (hopsComponent.HTTPRecord.Schema != null && !string.IsNullOrEmpty(hopsComponent.HTTPRecord.Schema.Algo))
                    {
                        algoBase64 = hopsComponent.HTTPRecord.Schema.Algo;
                        return true;
                    }
                }
            }
            catch(Exception)
            {

            }

            // Reached for a null record, an empty algo or any exception, with algoBase64 left
            // null.
            return false;
        }
    }
}
