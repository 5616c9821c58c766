/*
 * Carries a publish outcome, starting as failed with no revision or error.
 */
namespace DefinitionLibrary.Shared
{
    public class GitHubPublishResult
    {
        public Revision Revision { get; set; } = null;
        public bool Success { get; set; } = false;
        public string Error { get; set; } = null;
    }
}
