/*
 * Represents the source code of one Grasshopper script component as a document node, so it fits
 * the same hierarchy as full Grasshopper documents. Its state comes from its first parent
 * container, a ScriptComponentContainerNode: the component, the language, the description, and a
 * connection string that holds the encoded revision. Source text for publishing is built by
 * language-specific helpers chosen by whether the component is a Rhino 8 component, and the text
 * is hashed after removing spaces. The node has no children, so the child operations do nothing
 * and the descendant lists are always empty. The ancestor traversals follow the same
 * parent-container logic as DocumentNodeBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DefinitionLibrary.Shared;
using DefinitionLibrary.Document;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DefinitionLibrary;
using Extensions = DefinitionLibrary.Extensions;

namespace DefinitionLibrary.Hierarchy
{
    /// <summary>
    /// Almost every member reads parentContainer, so a parent container must be added before the
    /// node is used.
    /// </summary>
    public class DocumentNodeForScriptComponent : NodeBase, IDocumentNode
    {
        protected IFileLogger logger;

        public List<IContainerNode> ChildContainers { get; } = [];
        public List<IContainerNode> ParentContainers { get; } = [];

        /// <summary>
        /// Takes the first parent container. First throws on an empty list, and the cast throws
        /// unless the container is a ScriptComponentContainerNode.
        /// </summary>
        private ScriptComponentContainerNode parentContainer => (ScriptComponentContainerNode)ParentContainers?.First();

        private string _sha1;
        public bool IsModified { get; set; }
        public ContentFormat ContentFormat => parentContainer.ContentFormat;

        /// <summary>
        /// Passes the revision's slug to the source builder, or null when there is no revision.
        /// </summary>
        public string SourceCode => GetSourceCodeToPublish(Revision?.Slug);

        /// <summary>
        /// Rewrites the component's code through the host document. The helper it calls depends on
        /// Helper.NewRhinoCodePluginFunctionality. The helper returns a pair: the first item is
        /// success and the second is an error message.
        /// </summary>
        public bool UpdateSourceCode(string content)
        {
            Tuple<bool, string> result = null;
            try
            {
                // The host must be a DocumentNode; otherwise the cast throws, the exception is
                // logged, and the method returns false.
                var hostDocumentNode = (DocumentNode)parentContainer.GetHostDocumentNode();

                if (Helper.NewRhinoCodePluginFunctionality)
                {
                    result = hostDocumentNode.Document.CreateOrUpdateScriptComponent_Updated(
                        content, parentContainer.Description, parentContainer.ConnectionString, logger,
                        out var newInstanceGuid,
                        null, ContentFormat.Unknown, (GH_Component)parentContainer.Component, parentContainer.Component.NickName);
                }
                else
                {
                    result = hostDocumentNode.Document.CreateOrUpdateScriptComponent(
                        content, parentContainer.Description, parentContainer.ConnectionString, logger,
                        out var newInstanceGuid,
                        null, null, null, ContentFormat.Unknown, (GH_Component)parentContainer.Component, parentContainer.Component.NickName);
                }

                // A non-empty message is logged even when the first item reports success.
                if (!string.IsNullOrEmpty(result?.Item2))
                {
                    logger?.Log("UpdateSourceCode error", new object[] { "Message", result.Item2 });
                }

                // A null result counts as failure.
                return result?.Item1 ?? false;
            }
            catch (Exception ex)
            {
                logger?.Log("UpdateSourceCode error", ex, new object[]
                {
                    "Message", result?.Item2 ?? "null",
                    "nickName", parentContainer?.Component?.NickName ?? "null",
                    "instanceGuid", parentContainer == null ? "null" : parentContainer.InstanceId.ToString()
                });
                return false;
            }
        }

        public string RawGhPythonSourceCode // This is the code in the script component excluding library source code
        {
            get
            {
                // A missing component counts as Rhino 8, which makes the getter return null.
                var rhino8 = ((GH_Component)parentContainer?.Component)?.IsRhino8() ?? true;
                // Raw code is extracted only for IronPython components older than Rhino 8, and
                // only when extraction reports success; every other case returns null.
                if (ContentFormat == ContentFormat.IronPython && !rhino8 && parentContainer.Component != null)
                {
                    var result = ((GH_Component)parentContainer?.Component).ExtractPythonCode_r7(out var code);
                    if (result != null && result.Item1)
                        return code;
                }

                return null;
            }
            // Writes through the pre-Rhino 8 Python helper whatever the language is.
            set => ((GH_Component)parentContainer?.Component).SetPythonSourceCode_r7(value);
        }

        public string LanguageDescription => ContentFormat.ToStr();
        public string GroupId => parentContainer.InstanceId.ToString();

        /// <summary>
        /// Removes only space characters before hashing, so sources that differ only in spaces
        /// share a hash, while tabs and line breaks still count. The value is cached until
        /// ClearCachedData resets it.
        /// </summary>
        public string Sha1 //Can be null at defineComponent creation time
        {
            get
            {
                if (string.IsNullOrEmpty(_sha1))
                {
                    var sourceToFingerprint = SourceCode?.Replace(" ", "");
                    _sha1 = sourceToFingerprint.CalculateGitSha1();
                }

                return _sha1;
            }
        }

        public string Description => parentContainer.Description;

        public Guid? DocumentId => parentContainer?.Component?.InstanceGuid;


        /// <summary>
        /// Without a revision this shows the nickname and the language, such as "Tools (CSharp)".
        /// With a revision it shows the name and version, for example "Tools v3".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var rev = Revision;
                var component = parentContainer.Component;
                if (rev == null) return $"{component.NickName} ({LanguageDescription})";

                return $"{rev.Name} v{rev.Version}";
            }
        }

        public List<IGH_DocumentObject> DocumentObjects => null;

        /// <summary>
        /// True when no publishable source exists, such as when there is no component or no
        /// supported language.
        /// </summary>
        public bool DocumentIsNull => string.IsNullOrEmpty(SourceCode);
        public bool IsClusterable => false;
        public bool IsHopable => false;
        public bool HasModifiedDescendants => false;

        public List<NameVersion> PluginsUsed => null;

        /// <summary>
        /// A script component holds no containers, so every descendant view is a new empty list.
        /// </summary>
        public List<List<IContainerNode>> DescendantContainerPaths => new List<List<IContainerNode>>();
        public List<IDocumentNode> DescendantDocumentNodes => new List<IDocumentNode>();

        public List<IContainerNode> DescendantContainerNodes => new List<IContainerNode>();
        public List<IContainerNode> DescendantCanvasContainers => new List<IContainerNode>();

        /// <summary>
        /// The fingerprint bytes are the UTF-8 encoding of the publish source built with the
        /// revision's slug.
        /// </summary>
        public byte[] DocContentCopyForSha1 => GetDocContentCopyForSha1(Revision?.Slug);
        public string DefaultName
        {
            get
            {
                var rev = Revision;
                var component = parentContainer.Component;
                if (rev == null) return component.NickName;
                return rev.Name;
            }
        }

        /// <summary>
        /// Decoded from the container's connection string on every read, so it is null once
        /// Disconnect clears that string.
        /// </summary>
        public Revision Revision => parentContainer.ConnectionString?.DeserialiseToRevision();
        public void ApplyRevision(Revision revision)
        {
            // Stores the revision by encoding it into the container's connection string; nothing
            // else on the node changes.
            parentContainer.ConnectionString = revision.ToEncodedJsonString();
        }

        #region GetSourceCode
        public byte[] GetDocContentCopyForSha1(string slug)
        {
            string sourceCodeToPublish = GetSourceCodeToPublish(slug);
            // Returns an empty array rather than null when there is no source.
            return !string.IsNullOrEmpty(sourceCodeToPublish) ? Encoding.UTF8.GetBytes(sourceCodeToPublish) : [];
        }

        /// <summary>
        /// Picks a builder by Rhino version and language. Before Rhino 8 it handles C# and
        /// IronPython; for Rhino 8 it handles C#, IronPython and Python3, passing the format to the
        /// Python builder. Any other case leaves the source null before blank lines are trimmed.
        /// </summary>
        private string GetSourceCodeToPublish(string slug = null)
        {
            var newRhinoCodePluginFunctionality = Helper.NewRhinoCodePluginFunctionality;
            var component = (GH_Component)parentContainer?.Component;
            if (component == null) return null;
            string sourceCodeToPublish = null;

            if (!component.IsRhino8())
            {
                if (ContentFormat == ContentFormat.CSharp)
                {
                    sourceCodeToPublish = component.CreateCSharpSourceCodeToPublish_r7(slug);
                }
                else if (ContentFormat == ContentFormat.IronPython)
                {
                    sourceCodeToPublish = component.CreatePythonSourceCodeToPublish_r7();
                }
            }
            else
            {
                if (parentContainer.ContentFormat == ContentFormat.CSharp)
                {
                    sourceCodeToPublish = component.CreateCSharpSourceCodeToPublish_r8(slug);
                }
                else if (parentContainer.ContentFormat == ContentFormat.IronPython ||
                         parentContainer.ContentFormat == ContentFormat.Python3)
                {
                    sourceCodeToPublish = component.CreatePythonSourceCodeToPublish_r8(parentContainer.ContentFormat);
                }
            }

            return sourceCodeToPublish.TrimBlankLinesOnePass();
        }
        #endregion

        /// <summary>
        /// Clears the cached hash and drops the stored revision. It always reports success.
        /// </summary>
        public bool Disconnect()
        {
            ClearCachedData();

            parentContainer.ConnectionString = null;
            return true;
        }

        /// <summary>
        /// Script components cannot hold containers, so adding or removing a child container does
        /// nothing.
        /// </summary>
        public void AddChildContainer(IContainerNode containerNode)
        {
            
        }

        /// <summary>
        /// Marks this node as processed and passes the call to the document that holds its
        /// container. The processed set stops a node from being informed twice on one pass.
        /// </summary>
        public void InformAncestorContainers(HashSet<IDocumentNode> processedNodes, HashSet<string> savedClusters, HashSet<string> savedHops)
        {
            if (processedNodes.Contains(this))
                return;

            processedNodes.Add(this);

            parentContainer.ParentDocumentNode?.InformAncestorContainers(processedNodes, savedClusters, savedHops);
        }

        public void RemoveChildContainer(IContainerNode containerNode)
        {
           
        }

        /// <summary>
        /// The hash is the only cached value, so it is the only thing reset.
        /// </summary>
        public void ClearCachedData()
        {
            _sha1 = null;
        }

        public List<int> Depths
        {
            get
            {
                var depths = new HashSet<int>();
                CalculateDepth(this, 0, depths);
                return depths.ToList();
            }
        }

        // Helper method to calculate depth
        protected void CalculateDepth(IDocumentNode node, int currentDepth, HashSet<int> depths)
        {
            // Adds the current level and climbs every parent, just as DocumentNodeBase does; there
            // is no visited guard.
            depths.Add(currentDepth);

            foreach (var parentContainer in node.ParentContainers)
            {
                if (parentContainer.ParentDocumentNode != null)
                {
                    CalculateDepth(parentContainer.ParentDocumentNode, currentDepth + 1, depths);
                }
            }
        }

        // Recursive method to collect parent nodes
        protected void CollectAncestorContainers(IDocumentNode node, HashSet<IContainerNode> ancestors)
        {
            // Each parent container must be a ContainerNode. A container is expanded only when it
            // is newly added to the set, so cycles end.
            foreach (ContainerNode parentContainer in node.ParentContainers)
            {
                if (ancestors.Add(parentContainer))
                {
                    CollectAncestorContainers(parentContainer.ParentDocumentNode, ancestors);
                }
            }
        }

        public List<IContainerNode> AncestorContainerNodes
        {
            get
            {
                var ancestors = new HashSet<IContainerNode>();
                CollectAncestorContainers(this, ancestors);
                return ancestors.ToList();
            }
        }

        /// <summary>
        /// Same path building as DocumentNodeBase: one path per upward route, from the nearest
        /// container to one whose holding document has no parents.
        /// </summary>
        public List<List<IContainerNode>> AncestorContainerPaths
        {
            get
            {
                var allPaths = new List<List<IContainerNode>>();

                void TraverseUp(IDocumentNode node, List<IContainerNode> currentPath)
                {
                    if (node == null)
                        return;

                    foreach (var parentContainer in node.ParentContainers)
                    {
                        // Each branch gets its own copy, so sibling routes never share one list.
                        var newPath = new List<IContainerNode>(currentPath) { parentContainer };

                        // Check if this is the top-level node (no additional parents)
                        var hasMoreParents = parentContainer.ParentDocumentNode.ParentContainers.Any();

                        if (!hasMoreParents)
                        {
                            allPaths.Add(newPath);
                        }
                        else
                        {
                            TraverseUp(parentContainer.ParentDocumentNode, newPath);
                        }
                    }
                }

                TraverseUp(this, []);
                return allPaths;
            }
        }

        /// <summary>
        /// Every ancestor document node must derive from DocumentNodeBase, because the cast throws
        /// for any other IDocumentNode type. A null parent passes the cast and is skipped.
        /// </summary>
        protected void TraverseAncestors(IDocumentNode node, List<DocumentNodeBase> ancestors, HashSet<DocumentNodeBase> visitedNodes)
        {
            foreach (var parentContainer in node.ParentContainers)
            {
                var parentDocumentNode = (DocumentNodeBase)parentContainer.ParentDocumentNode;
                if (parentDocumentNode != null && !visitedNodes.Contains(parentDocumentNode))
                {
                    ancestors.Add(parentDocumentNode);
                    visitedNodes.Add(parentDocumentNode);
                    TraverseAncestors(parentDocumentNode, ancestors, visitedNodes);
                }
            }
        }

        public List<IDocumentNode> AncestorDocumentNodes
        {
            get
            {
                var parentContainers = new List<DocumentNodeBase>();
                var visitedNodes = new HashSet<DocumentNodeBase>();
                TraverseAncestors(this, parentContainers, visitedNodes);
                return parentContainers.Cast<IDocumentNode>().ToList();
            }
        }

        /// <summary>
        /// The logger may be null; every log call is null-conditional.
        /// </summary>
        public DocumentNodeForScriptComponent(IFileLogger logger)
        {
            this.logger = logger;
        }

        #region Helpers (DefaultUnimplementedIGHDocument methods)
        /// <summary>
        /// There are no canvas objects or groups behind a script node, so both lookups return null.
        /// </summary>
        public IGH_DocumentObject GetObjectByInstanceId(Guid instanceId, bool strict) => null;
        public List<GH_Group> GetGroupsObjectIsMemberOf(Guid instanceId) => null;

        public void AddParentContainer(IContainerNode containerNode)
        {
            ParentContainers.Add(containerNode);
        }

        public void RemoveParentContainer(IContainerNode containerNode)
        {
            ParentContainers.Remove(containerNode);
        }

        #endregion
    }
}
