/*
 * Holds a comparison outcome; the connection counts as valid unless cleared.
 */
namespace DefinitionLibrary.Shared
{
    public class GitHubCompareResult
    {
        public bool ValidConnection { get; set; } = true;
        public bool Changed { get; set; }
        public int VersionDiff { get; set; }
    }
}
