/*
 * Shared base for container and document nodes, giving an integer NodeId.
 */
namespace DefinitionLibrary.Shared
{
    public interface INodeBase
    {
        int NodeId { get; }
    }
}
