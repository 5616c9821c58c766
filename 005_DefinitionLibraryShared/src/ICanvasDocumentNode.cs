/*
 * Canvas document node: a document node that also exposes FilePath.
 */
namespace DefinitionLibrary.Shared
{
    public interface ICanvasDocumentNode : INodeBase, IDocumentNode
    {
        string FilePath { get; }
    }
}
