/*
 * Reports a publish attempt: the resulting revision, a success flag and error text.
 */
namespace DefinitionLibrary.Shared
{
    public class PublishResult
    {
        public Revision Revision { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }

}
