/*
 * Declares the base shared by container and document nodes: an integer NodeId.
 */
namespace DefinitionLibrary.Hierarchy
{
    public interface INodeBase
    {
        int NodeId { get; }
    }
}
