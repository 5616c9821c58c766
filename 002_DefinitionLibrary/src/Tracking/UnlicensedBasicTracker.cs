/*
 * Tracker that discards solve-document events entirely. For events built through AddInfo or
 * AddPublishedInfo, it lets the base class fill the properties first. It then swaps each property
 * whose key contains "slug" for a hashed value stored under the key plus "Hash".
 */
using Forwarder.AzureAppInsights;
using DefinitionLibrary.Shared;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Tracking
{
    class UnlicensedBasicTracker : Forwarder.AzureAppInsights.Tracker
    {
        public override void TrackSolveDocument(LogDataBasic host, List<LogDataBasic> nested = null, params string[] keyValues)
        {
            // swallow this data
        }
        /// <summary>
        /// Hashify must run after the base call, since only then are the properties present.
        /// </summary>
        protected override void AddInfo(EventTelemetry et, LogDataBasic host, List<LogDataBasic> nested = null, string topField = "", string listField = "Nested")
        {
            base.AddInfo(et, host, nested, topField, listField);
            Hashify(et);
        }

        protected override void AddPublishedInfo(EventTelemetry et, LogDataBasic published, LogDataBasic host, List<LogDataBasic> nested = null)
        {
            base.AddPublishedInfo(et, published, host, nested);
            Hashify(et);
        }

        /// <summary>
        /// Keys are copied into a list first because the dictionary can't change while it is being
        /// enumerated. For example, "DefinitionSlug" becomes "DefinitionSlugHash", holding the
        /// value's GetHashCode in lowercase hex; "x2" pads to at least two digits.
        /// </summary>
        protected void Hashify(EventTelemetry et)
        {
            // get all the slugs
            var slugs = et.Properties.Keys.Where(k => k.ToLower().Contains("slug") && !k.EndsWith("Hash")).ToList();
            foreach (var slug in slugs)
            {
                et.Properties.Add(slug + "Hash", et.Properties[slug].GetHashCode().ToString("x2"));
                et.Properties.Remove(slug);
            }

        }
    }
}
