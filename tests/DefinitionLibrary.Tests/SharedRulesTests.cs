using DefinitionLibrary.Shared;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class SharedRulesTests
    {
        [Fact]
        public void RepoUrlParsesIntoOwnerAndName()
        {
            var parsed = Helper.ParseRepoUrl("https://github.com/Owner/Repo");
            Assert.Equal("owner", parsed.Item1);
            Assert.Equal("repo", parsed.Item2);
        }
    }
}
