/*
 * Declares the result of a hierarchy download: a success flag, a file path, the Hierarchy object
 * and a list of error messages.
 */
using System.Collections.Generic;
using DefinitionLibrary.Hierarchy;

namespace DefinitionLibrary.Document
{
    public interface IDownloadHierarchyResult
    {
        bool Success { get; }
        string FilePath { get; }
        Hierarchy.Hierarchy Hierarchy { get; }
        List<string> Errors { get; }
    }
}
