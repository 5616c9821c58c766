using System.Globalization;

namespace DefinitionLibrary.UI
{
    public static class RegionAndLanguageHelper
    {
        /// <summary>
        /// The machine's own culture, for showing dates to the user; the host may run its threads in another.
        /// </summary>
        public static CultureInfo RealLocalCulture => CultureInfo.InstalledUICulture;
    }
}
