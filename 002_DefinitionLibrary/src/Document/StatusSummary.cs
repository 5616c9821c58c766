/*
 * Pairs a group id and file path, fixed at construction, with a slug name version and compare
 * result that are assigned afterwards.
 */
using DefinitionLibrary.Shared;
using System;

namespace DefinitionLibrary.Document
{
    public class StatusSummary
    {
        public Guid GroupId { get; set; }
        public string FilePath { get; set; }
        public SlugNameVersion SlugNameVersion { get; set; }
        public DefinitionCompareResult CompareResult { get; set; }

        public StatusSummary(Guid groupId, string filePath)
        {
            GroupId = groupId;
            FilePath = filePath;
        }
    }
}
