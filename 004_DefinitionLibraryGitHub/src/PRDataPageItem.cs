namespace DefinitionLibrary.GitHub
{
    /// <summary>
    /// Structure to support getting PR summary info
    /// </summary>
    class PRDataPageItem : PRUserDate
    {
        public string Slug;
        public PullRequestCategory Category;

        public PRDataPageItem() : base(null, null, null) { }
    }

    enum PullRequestCategory
    {
        NewDefinitionVersion, UpdateMaintainer
    }
}
