/*
 * Keeps the plugin's identity, descriptive text and remote endpoint settings in public static
 * fields, and reports them to Grasshopper through a GH_AssemblyInfo subclass whose overrides each
 * return one of those fields.
 */
using Grasshopper.Kernel;

using System;

namespace DefinitionLibrary
{
    public class DefinitionLibraryInfo
    {
        /// <summary>
        /// Shared with the Id override below, so the assembly info and any other reader of this
        /// field report the same identifier.
        /// </summary>
        public static Guid PluginId = new Guid("0137e023-d3d5-43f7-9914-1de26b386cb1");
        public static string PluginVersion = "0.5.4-beta";
        public static string PluginName = "DefinitionLibrary";
        public static string PluginAuthorName = "Sample Author";
        public static string PluginAuthorContact = "author@mail.example";
        public static string PluginDescription = "Offers ability to publish, search and import files, clusters and hops definitions, from a Grasshopper library in the cloud.  Currently using GitHub repositories as the storage locations.";
        public static string ReleasesRepoUrl = "https://github.com/sample-author/definition-library-releases";
        /// <summary>
        /// Holds two locations for supported-version data, a raw repository file and an API route;
        /// the next field has the same shape for links data.
        /// </summary>
        public static string[] DefinitionLibraryVersionSupportedUrls = new[] {
            "https://raw.githubusercontent.com/example-org/version-info/main/supported-versions.json",
            "https://api.definitionlibrary.example/supported/all"
        };
        public static string[] DefinitionLibraryLinksUrls = new[] {
            "https://raw.githubusercontent.com/example-org/version-info/main/links.json",
            "https://api.definitionlibrary.example/links/all"
        };
        /// <summary>
        /// Connection string in semicolon-separated key=value form, naming an instrumentation key,
        /// an ingestion endpoint and a live diagnostics endpoint.
        /// </summary>
        public static string UnlicensedBasicAppInsightsConnStr = "InstrumentationKey=<instrumentation-key>;IngestionEndpoint=https://australiaeast-1.in.applicationinsights.azure.com/;LiveEndpoint=https://australiaeast.livediagnostics.monitor.azure.com/";
    }

    public class DefinitionLibrary_AssemblyInfo : GH_AssemblyInfo
    {
        public override string Name => DefinitionLibraryInfo.PluginName;
        /// <summary>
        /// Returns null, so no icon bitmap is supplied for the plugin.
        /// </summary>
        public override System.Drawing.Bitmap Icon => null;
        public override string Description => DefinitionLibraryInfo.PluginDescription;
        public override Guid Id => DefinitionLibraryInfo.PluginId;
        public override string AuthorName => DefinitionLibraryInfo.PluginAuthorName;
        public override string AuthorContact => DefinitionLibraryInfo.PluginAuthorContact;
        public override string Version => DefinitionLibraryInfo.PluginVersion;
    }
}
