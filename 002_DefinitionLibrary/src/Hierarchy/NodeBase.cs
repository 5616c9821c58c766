/*
 * Gives each node a sequential NodeId from one static counter, incremented under a lock, so
 * concurrent constructors never receive the same id.
 */
namespace DefinitionLibrary.Hierarchy
{
  public class NodeBase : INodeBase
  {
    #region private members
    static int NextId = 0;
    static object nodeIdLock = new object();
    private void GenerateNodeId()
    {
      // Lock the node id generation to ensure thread safety
      lock (nodeIdLock)
      {
        nodeId = NextId++;
      }
    }
    #endregion private members

    #region public members
    
    public int NodeId { get { return nodeId; } }
    protected int nodeId = -1;
    #endregion public members

    public NodeBase()
    {
      GenerateNodeId();
    }
  }
}
