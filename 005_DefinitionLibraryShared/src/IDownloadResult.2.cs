/*
 * Download results: each reports Success with an Errors list, and carries either source code or a
 * hierarchy plus its file path.
 */
using System.Collections.Generic;

namespace DefinitionLibrary.Shared
{
    public interface IDownloadSourceCodeResult
    {
        bool Success { get; }
        string SourceCode { get;}
        List<string> Errors { get; }
    }

    public interface IDownloadHierarchyResult
    {
        bool Success { get; }
        string FilePath { get; }

        IHierarchy Hierarchy { get; }
        List<string> Errors { get; }
    }

}
