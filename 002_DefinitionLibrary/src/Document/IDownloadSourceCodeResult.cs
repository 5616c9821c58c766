/*
 * Declares a source code download result: a success flag, the code text and a list of errors.
 */
using System.Collections.Generic;

namespace DefinitionLibrary.Document
{
    public interface IDownloadSourceCodeResult
    {
        bool Success { get; }
        string SourceCode { get; }
        List<string> Errors { get; }
    }
}
