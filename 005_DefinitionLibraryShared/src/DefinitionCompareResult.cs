/*
 * Comparison outcome: changed flag, version gap and connection validity, which defaults to valid.
 */
namespace DefinitionLibrary.Shared;

public class DefinitionCompareResult
{
    public bool Changed { get; set; }

    public int VersionDiff { get; set; }

    public bool ValidConnection { get; set; } = true;
}
