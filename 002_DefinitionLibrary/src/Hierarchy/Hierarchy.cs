/*
 * Builds a tree that alternates document nodes and container nodes from a Grasshopper document,
 * then queries and edits that tree. Clusters, Hops components, scripting components and snippet
 * groups each become a container node whose child document node holds the container's content.
 * Construction tries the snippet group builder first and falls back to scanning the whole
 * document. Two dictionaries keyed by file path are filled while the tree is built, so repeated
 * externalised clusters are linked as copies and repeated Hops files share one document node.
 * Later calls group nodes by content hash or file path into action groups, duplicate the tree, and
 * prune or internalise nodes.
 */
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DefinitionLibrary;
using Rhino;

namespace DefinitionLibrary.Hierarchy
{
    /// <summary>
    /// Owns one tree rooted at RootDocumentNode. Most public methods walk it recursively through
    /// ChildContainers and DocumentNode links. Building, duplicating and grouping all depend on the
    /// two-way links set up while the tree is constructed.
    /// </summary>
    public class Hierarchy
    {
        /// <summary>
        /// Every log call uses the null-conditional operator, so a null logger silences all
        /// messages instead of throwing.
        /// </summary>
        private readonly DefinitionLibrary.Shared.IFileLogger? logger;
        /// <summary>
        /// Starting point of every traversal in this class unless a method is given its own start
        /// nodes.
        /// </summary>
        public IDocumentNode RootDocumentNode { get; }
        /// <summary>
        /// Filled only while BuildTree runs. Maps a cluster file path to every ClusterContainerNode
        /// built so far from that file, so that each new one can be cross-linked with the earlier
        /// ones through Copies.
        /// </summary>
        private Dictionary<string, HashSet<ClusterContainerNode>> externalisedClusterNodes = new Dictionary<string, HashSet<ClusterContainerNode>>();
        /// <summary>
        /// Filled only while BuildTree runs. Maps a Hops file path to the document node made for
        /// the first Hops component that used it, so that later components with the same path reuse
        /// that node and do not get a new one.
        /// </summary>
        private Dictionary<string, IDocumentNode> externalisedHopsNodes = new Dictionary<string, IDocumentNode>();

        /// <summary>
        /// Wraps a tree that already exists, without scanning any Grasshopper objects.
        /// DuplicateHierarchy uses it to return its copied tree.
        /// </summary>
        public Hierarchy(IDocumentNode documentNode, DefinitionLibrary.Shared.IFileLogger logger)
        {
            RootDocumentNode = documentNode;
            this.logger = logger;
        }

        /// <summary>
        /// Scans a live GH_Document to build the tree. The root document node wraps rootDocument,
        /// and every child is reached by recursion from it.
        /// </summary>
        public Hierarchy(GH_Document rootDocument, DefinitionLibrary.Shared.IFileLogger logger, IEnumerable<IContainerNode>? enclosingContainers = null)
        {
            this.logger = logger;

            // The first item of the returned tuple reports success. trunkRoots holds the top-level
            // group nodes and remainingDocObjs holds the objects outside them. The other outputs
            // are discarded here.
            var trunkResult = NewGroupsForSnippetsHierarchyBuilder.BuildGroupTreeFromDocument(rootDocument.Objects.ToList(), out var trunkRoots, out var docObjects, out var allGroups, out var generalGroups, out var remainingDocObjs, null);

            // The root is created before either branch runs, so the snippet path and the legacy
            // path both attach children to the same node.
            RootDocumentNode = new DocumentNode(rootDocument, logger);

            // The snippet path is taken only when the builder succeeded and found at least one
            // top-level group. In every other case the whole document is scanned by BuildTree.
            if (trunkResult != null && trunkResult.Item1 && trunkRoots != null && trunkRoots.Any())
            {
                BuildSnippetSubTree(RootDocumentNode, trunkRoots, logger);

                // Objects outside all groups are still scanned, so clusters, Hops components and
                // scripts lying outside any snippet stay in the tree.
                if (remainingDocObjs != null && remainingDocObjs.Any())
                {
                    BuildTree(RootDocumentNode, remainingDocObjs);
                }
            }
            else // legacy default
            {
                // With no override list, BuildTree asks the root node for its objects through
                // GetTreeObjects.
                BuildTree(RootDocumentNode);
            }
        }
        /// <summary>
        /// Each group node becomes a SnippetContainerNode paired with a new DocumentNodeForSnippet.
        /// Nested groups are built before the group's own objects are scanned. If
        /// parentDocumentNode is null, the new snippet node is still filled but is never attached
        /// to anything.
        /// </summary>
        private void BuildSnippetSubTree(IDocumentNode parentDocumentNode, List<UmbrellaNode> trunkRoots, IFileLogger? logger)
        {
            foreach (var root in trunkRoots)
            {
                //add doc node
                var newDocumentNode = new DocumentNodeForSnippet(logger);

                //add container node and establish relationship
                if (parentDocumentNode != null)
                {
                    // The container takes the group's InstanceGuid as its id. The three calls
                    // below link parent to container, container to document and document back to
                    // container, and traversals in both directions rely on these links.
                    var containerNode = new SnippetContainerNode(root.Group.InstanceGuid, parentDocumentNode, logger);
                    parentDocumentNode.AddChildContainer(containerNode);
                    containerNode.DocumentNode = newDocumentNode;

                    newDocumentNode.AddParentContainer(containerNode);
                }
                // Child groups hang under this snippet's document node, so nesting of groups turns
                // into nesting in the tree.
                if (root.Children != null && root.Children.Count > 0)
                {
                    BuildSnippetSubTree(
                        newDocumentNode,
                        root.Children,
                        logger
                    );
                }
                // No override list is passed, so the snippet node's own GetTreeObjects supplies
                // the objects scanned for clusters, Hops components and scripts.
                BuildTree(newDocumentNode);
            }
        }
        /// <summary>
        /// Turns the Grasshopper objects of one document node into child containers. Clusters and
        /// non-empty Hops components recurse into their own documents, scripting components become
        /// leaves, and all other objects are ignored. When an override list is given, it replaces
        /// GetTreeObjects. The cast needs a DocumentNodeBase only when no override is given.
        /// </summary>
        private void BuildTree(IDocumentNode documentNode, List<IGH_DocumentObject>? docObjectsToUseInBuildingOverride = null)
        {
            var documentObjects = docObjectsToUseInBuildingOverride != null? docObjectsToUseInBuildingOverride
                                : ((DocumentNodeBase)documentNode).GetTreeObjects();

            // A null or empty object list leaves the node with no child containers, so it counts
            // as a leaf.
            if (documentObjects == null || documentObjects.Count == 0) return;

            foreach (var docObject in documentObjects)
            {
                // A Hops component for which IsEmptyHops is true fails this test and also reaches
                // the scripting check below.
                if (docObject is GH_Cluster || (docObject.IsHops() && !docObject.IsEmptyHops()))
                {
                    // 1. Treat as child container
                    // 2. Get or create document
                    // 3. Link document to container
                    // 4. Link container to document
                    // 5. Recurse into document

                    var docEnclosingContainer = (docObject as GH_Component);
                    // Resolves the GH_Document behind the cluster or Hops component through the
                    // document server. Its objects are scanned further down to fill the child
                    // node.
                    var connectedDocument = docEnclosingContainer.GetDocument(logger, Grasshopper.Instances.DocumentServer);
                    
                    // Only clusters are skipped when no document is found. Hops components go on
                    // to the file path checks below.
                    if (docObject is GH_Cluster && connectedDocument == null)
                    {
                        //there seem to be certain circumstances (at the moment, when you cut/copy the cluster and paste it back into the document)
                        //which creates an odd cluster node with no corresponding document
                        //(this results in errors downstream where the parent node doesnt have a document)
                        continue;
                    }

                    

                    //note that this call automatically links the document to its parent documentNode too
                    var childContainer = CreateContainerNode(docEnclosingContainer, documentNode);
                    // Stays null in every Hops branch that skips the component. In that case the
                    // block that attaches and recurses further down does not run.
                    IDocumentNode? childDocumentNode = null;

                    // Handle hops and clusters
                    if (childContainer is HopsContainerNode hopsContainer)
                    {
                        // The checks run in this order: empty path, placeholder, non-local path,
                        // missing file. Each failure except the placeholder leaves the component
                        // out of the tree.
                        var hopsFilePath = hopsContainer.FilePath;
                        if (string.IsNullOrEmpty(hopsFilePath))
                        {
                            logger?.Log("Hops file path is empty");
                            continue;
                        }
                        bool isPlaceholder = hopsFilePath.IsPlaceHolder();
                        if (isPlaceholder){
                            logger?.Log("Hops file path is a placeholder", "HopsFilePath", hopsFilePath);
                            // This is the only branch that attaches a container whose DocumentNode
                            // stays unset.
                            documentNode.AddChildContainer(childContainer); // without a document yet: CanvasContext.GraftSubtrees downloads it
                            continue;
                        }
                        bool isLocalPath = hopsFilePath.IsLocalOrNetworkPath();
                        if (!isLocalPath){
                            logger?.Log("Hops file is not a local path", "HopsFilePath", hopsFilePath);
                            continue;
                        }   
                        bool fileExists = File.Exists(hopsFilePath);
                        if (!fileExists){
                            logger?.Log("Hops file doesn't exist", "HopsFilePath", hopsFilePath);
                            continue;
                        }

                        // The file path is passed so that a second Hops component pointing at the
                        // same file gets the first one's document node back. That node then has
                        // several parent containers.
                        childDocumentNode = GetOrCreateClusterOrHopsDocumentNode(connectedDocument, true, externalisedHopsNodes, hopsFilePath);
                        hopsContainer.DocumentNode = childDocumentNode;
                        childDocumentNode.AddParentContainer(hopsContainer);

                        // Add to externalised nodes if not already present
                        if (hopsFilePath != null && !string.IsNullOrEmpty(hopsFilePath) && !externalisedHopsNodes.ContainsKey(hopsFilePath))
                            externalisedHopsNodes[hopsFilePath] = childDocumentNode;
                    }

                    else if (childContainer is ClusterContainerNode cluster)
                    {
                        // No file path is passed, so the Hops cache is never consulted, and each
                        // cluster gets a new DocumentNode built without a GH_Document.
                        childDocumentNode = GetOrCreateClusterOrHopsDocumentNode(connectedDocument, false, externalisedHopsNodes);
                        cluster.DocumentNode = childDocumentNode;
                        childDocumentNode.AddParentContainer(cluster);
                        
                        // Make sure to store links to the shared definition of an externalised cluster 
                        // (so that when/if you change one - it changes them all)
                        if (cluster.IsExternalised && cluster.FilePath != null )
                        {
                            if (externalisedClusterNodes.TryGetValue(cluster.FilePath, out var existingClusters))
                            {
                                foreach (var existingCluster in existingClusters)
                                {
                                    existingCluster.Copies.Add(cluster);
                                    cluster.Copies.Add(existingCluster);
                                }
                                // Add the new cluster to the set/list if not already present
                                existingClusters.Add(cluster);
                            }
                            else
                            {
                                externalisedClusterNodes[cluster.FilePath] = new HashSet<ClusterContainerNode> { cluster };
                            }
                        }
                    }


                    // Reached only for clusters and Hops components that got a document node. The
                    // container is attached here, after the document link is set.
                    if (childDocumentNode != null)
                    {
                        // Add the childContainer to the current documentNode's child container paths
                        documentNode.AddChildContainer(childContainer);
                        // Recursively process all objects in the cluster document
                        {
                            // Objects come from the component's own GH_Document rather than from
                            // the child node. Cluster nodes are built without a document, so this
                            // is where their content comes from. Snippet handling then follows the
                            // same rules as the constructor.
                            var newTreeResult = NewGroupsForSnippetsHierarchyBuilder.BuildGroupTreeFromDocument(connectedDocument.Objects.ToList(), out var trunkRoots, out var docObjects, out var allGroups, out var generalGroups, out var remainingDocObjs, null);

                            if (newTreeResult != null && newTreeResult.Item1 && trunkRoots != null && trunkRoots.Any())
                            {
                                BuildSnippetSubTree(childDocumentNode, trunkRoots, logger);

                                if (remainingDocObjs != null && remainingDocObjs.Any())
                                {
                                    BuildTree(childDocumentNode, remainingDocObjs);
                                }
                            }
                            else // legacy default
                            {
                                // No override is passed, so the child node's GetTreeObjects
                                // decides what is scanned.
                                BuildTree(childDocumentNode);
                            }

                        }
                    }
                }
                else if (docObject.IsScriptingComponent())
                {
                    // 1. Create a new document and container
                    // 2. Link document to container
                    // 3. Link container to document
                    //     (no need to recurse into document - as there is no sub-structure)

                    var docEnclosingContainer = (docObject as GH_Component);
                    // Scripting components have no sub-structure, so they get a container and an
                    // empty script document node and no recursion.
                    var childContainer = CreateContainerNode(docEnclosingContainer, documentNode);

                    // Add the childContainer to the current documentNode's child container paths
                    documentNode.AddChildContainer(childContainer);

                    // Create a new document node for the script component
                    var scriptCompDocumentNode = new DocumentNodeForScriptComponent(logger);
                    childContainer.DocumentNode = scriptCompDocumentNode;
                    scriptCompDocumentNode.AddParentContainer(childContainer);

                }
            }
        }

        /// <summary>
        /// Copies every object of the root's GH_Document into a new GH_Document with fresh instance
        /// ids, rewires the wires between the copies, and builds a new Hierarchy from the result.
        /// The outputs return the source document id and the instance guids as they were before
        /// cloning.
        /// </summary>
        public Hierarchy DuplicateHierarchyWithCloning(DefinitionLibrary.Shared.IFileLogger logger, out Guid documentIdBeforeCloning, out List<Guid> guidsBeforeCloning)
        {
            // Step 1: Gather the correct source document
            var docServer = ((DocumentNodeBase)RootDocumentNode).Document;
            documentIdBeforeCloning = docServer.DocumentID;

            // Step 2: Create a new blank document to hold the duplicate
            var dupeDocRoot = new GH_Document();

            // Step 3: Gather IGH_DocumentObjects from source
            var sourceObjects = docServer.Objects.ToList();
            // Guids are captured before cloning because the clones get new ones below.
            guidsBeforeCloning = sourceObjects.ExtractInstanceGuids(logger);
            
            //Step 4: Clone
            docServer.Objects.CloneGhObjects(logger, out var newObjects, out var remainingObjects, out _);
            // sourceObjects now holds CloneGhObjects' first output list. Its InstanceGuids become
            // the keys of the mapping below.
            sourceObjects = newObjects;
            // Update all the guids and hints so that the structure of the new graph is a brand new non-mutual set of objects
            remainingObjects.UpdateGuids();

       

            // Step 6: Create Dictionary mapping
            Dictionary<Guid, IGH_DocumentObject> sourceToCloneMapping = new();
            // Pairs the two lists by position. They must be in the same order, and
            // remainingObjects must be at least as long as sourceObjects, or indexing throws. If
            // guids repeat, the last pair wins.
            for (int i = 0; i < sourceObjects.Count; i++)
            {
                sourceToCloneMapping[sourceObjects[i].InstanceGuid] = remainingObjects[i];
            }

            // Step 7: Create Count Dictionary for input param hang
            Dictionary<Guid, IGH_Param> oldParamKeyNewParamVal =
                SnippetUtilities.BuildParameterMapping(sourceObjects, sourceToCloneMapping);
            
            // Step 8: Add the cloned set of objs into the doc - avoiding copying the groups
            foreach (var docObj in remainingObjects.Where(o => o is not GH_Group))
            {
                // The second argument of AddObject is false for every object added here.
                dupeDocRoot.AddObject(docObj, false);
            }

            // Groups are added in a second pass, after every other cloned object is already in the
            // new document.
            var dupeGroups = remainingObjects.Where(o => o is GH_Group);
            if (dupeGroups != null && dupeGroups.Any())
            {
                foreach (var group in dupeGroups)
                {
                    dupeDocRoot.AddObject(group, false);
                }
            }     

            // Rewiring runs only after all clones, groups included, are in the new document.
            SnippetUtilities.UpdateClonedConnections(sourceObjects, sourceToCloneMapping, oldParamKeyNewParamVal, logger);

            // The new tree is built from scratch, following the same snippet-first rules as the
            // constructor.
            return new Hierarchy(dupeDocRoot, logger);
        }

        /// <summary>
        /// Copies the node structure without cloning any Grasshopper objects. Container nodes are
        /// rebuilt from the original components' InstanceGuids. Externalised Hops subtrees are
        /// shared with the original tree rather than copied. Container types other than the four
        /// handled below are not carried into the copy.
        /// </summary>
        public Hierarchy DuplicateHierarchy()
        {
            // Plays the same role as externalisedClusterNodes for the copy. It is local, so it
            // starts empty on each call.
            var visitedExternalClusterNodes = new Dictionary<string, HashSet<ClusterContainerNode>>();

            // Only the root passes true here, so the copied root wraps the same GH_Document as the
            // original.
            var duplicateRootNode = DuplicateNodeRecursivelyNumberTwo(RootDocumentNode, null, true);

            var nHierarchy = new Hierarchy(duplicateRootNode, logger);
            return nHierarchy;

            IDocumentNode DuplicateNodeRecursivelyNumberTwo(IDocumentNode originalNode, ContainerNode? parentContainerNode, bool passDocument = false)
            {
    
                IDocumentNode duplicateNode;
                // The type is checked in this order: snippet, then script component, then plain
                // DocumentNode. The last branch casts, and it needs a DocumentNode only when
                // passDocument is true.
                if ( originalNode is DocumentNodeForSnippet)
                {
                    duplicateNode = new DocumentNodeForSnippet(logger);
                }
                else if ( originalNode is DocumentNodeForScriptComponent)
                { 
                    duplicateNode = new DocumentNodeForScriptComponent(logger);
                }
                else
                {
                    // Cluster and script component children are copied with passDocument false, so
                    // the cluster copies carry no GH_Document. Non-externalised Hops copies pass
                    // true.
                    duplicateNode = passDocument ? new DocumentNode(((DocumentNode)originalNode).Document, logger) 
                                                : new DocumentNode(logger);

                }
            

                // Links the copy to the container it belongs to in both directions. The root has
                // no parent container.
                if (parentContainerNode != null)
                {
                    parentContainerNode.DocumentNode = duplicateNode;
                    duplicateNode.AddParentContainer(parentContainerNode);
                }

                foreach (var originalChildContainerNode in originalNode.ChildContainers)
                {
                    if (originalChildContainerNode is ClusterContainerNode)
                    {

                        var originalClusterNode = (ClusterContainerNode)originalChildContainerNode;
                        // FilePath and IsExternalised are read from the new node, which is built
                        // from the same component guid as the original.
                        var newClusterNode = new ClusterContainerNode(originalClusterNode.Component.InstanceGuid, duplicateNode, logger);

                        duplicateNode.AddChildContainer(newClusterNode);


                        // Same two-way Copies linking as in BuildTree, done against this call's
                        // local dictionary.
                        if (newClusterNode.IsExternalised && !string.IsNullOrEmpty(newClusterNode.FilePath))
                        {
                            // Check if we've got an existin instance of this definition
                            if (visitedExternalClusterNodes.TryGetValue(newClusterNode.FilePath, out var existingClusters))
                            {
                                // Get the list of existing copies - reciprocate the connections so it becomes a loop
                                foreach (var existingCluster in existingClusters)
                                {
                                    existingCluster.Copies.Add(newClusterNode);
                                    newClusterNode.Copies.Add(existingCluster);
                                }
                                // Add the new cluster to the set/list if not already present
                                existingClusters.Add(newClusterNode);
                            }
                            else
                            {
                                visitedExternalClusterNodes[newClusterNode.FilePath] = new HashSet<ClusterContainerNode> { newClusterNode };
                            }
                        }

                        // No flag is passed, so the cluster's document copy is created without a
                        // GH_Document.
                        DuplicateNodeRecursivelyNumberTwo(originalChildContainerNode.DocumentNode, newClusterNode);

                        continue;
                    }


                    if (originalChildContainerNode is HopsContainerNode)
                    {
                        var originalHopsNode = (HopsContainerNode)originalChildContainerNode;

                        // An externalised Hops subtree is not copied. The new container points at
                        // the original document node, and that node gains the new container as an
                        // extra parent.
                        if (originalHopsNode.IsExternalised && !string.IsNullOrEmpty(originalHopsNode.FilePath))
                        {
                            var newHopsNode = new HopsContainerNode(originalHopsNode.Component.InstanceGuid, duplicateNode, logger) 
                            {
                                DocumentNode = originalHopsNode.DocumentNode
                            };

                            duplicateNode.AddChildContainer(newHopsNode);

                            originalHopsNode.DocumentNode.AddParentContainer(newHopsNode);


                            var allDescendantNodes = originalHopsNode.DocumentNode.DescendantContainerNodes;

                            // Collects the externalised clusters inside the shared Hops subtree,
                            // grouped by FilePath. Clusters duplicated later with a matching path
                            // are then linked as copies of them.
                            var allClusters =  allDescendantNodes?.Where(cn => cn is ClusterContainerNode 
                                            && ((ClusterContainerNode)cn).IsExternalised
                                            && !string.IsNullOrEmpty(((ClusterContainerNode)cn).FilePath))
                                            .GroupBy(ec => ec.FilePath)
                                            .Where(g => g.Count() > 0)
                                            .ToDictionary(g => g.Key, g => g.Cast<ClusterContainerNode>().ToList());

                            if (allClusters != null && allClusters.Any())
                            {
                                //Initialise the visited dictionary
                                foreach (var sha1 in allClusters.Keys)
                                {
                                    foreach (var cluster in allClusters[sha1])
                                    {
                                        // Files each cluster and every cluster in its Copies under
                                        // the path, so that the local dictionary starts with all
                                        // known instances of that file.
                                        visitedExternalClusterNodes.Upsert(sha1, cluster);
                                        if (cluster.Copies != null && cluster.Copies.Any())
                                        {
                                            foreach (var copy in cluster.Copies)
                                            {
                                                visitedExternalClusterNodes.Upsert(sha1, copy);

                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Unlike the other branches, this one passes the original node's
                            // logger rather than the class logger.
                            var newHopsNode = new HopsContainerNode(originalHopsNode.Component.InstanceGuid, duplicateNode, originalHopsNode.logger);
                            duplicateNode.AddChildContainer(newHopsNode);
                            // With passDocument true, the copied Hops document node wraps the same
                            // GH_Document as the original.
                            DuplicateNodeRecursivelyNumberTwo(originalChildContainerNode.DocumentNode, newHopsNode, true);
                        }
                        continue;

                    }

                    if (originalChildContainerNode is SnippetContainerNode)
                    {
                        var originalDefNode = (SnippetContainerNode)originalChildContainerNode;
                        var newDefNode = new SnippetContainerNode(originalDefNode.Component.InstanceGuid, duplicateNode, logger);
                        duplicateNode.AddChildContainer(newDefNode);

                        // The flag has no effect here, because a snippet original is matched by
                        // the first type check and copied without a document.
                        DuplicateNodeRecursivelyNumberTwo(originalChildContainerNode.DocumentNode, newDefNode, true);

                        continue;
                    }

                    if (originalChildContainerNode is ScriptComponentContainerNode)
                    {
                        var originalDefNode = (ScriptComponentContainerNode)originalChildContainerNode;
                        var newScriptNode = new ScriptComponentContainerNode(originalDefNode.Component.InstanceGuid, duplicateNode, logger);
                        duplicateNode.AddChildContainer(newScriptNode);

                        DuplicateNodeRecursivelyNumberTwo(originalChildContainerNode.DocumentNode, newScriptNode);

                        continue;
                    }
                }

                return duplicateNode;

            }
        }

        /// <summary>
        /// Returns null whenever document is null, even when the path is already cached, because
        /// that check comes first. A cache hit on hopsFilePath returns the stored node. Otherwise
        /// clusters get a node without a document and Hops components get one that wraps the
        /// document.
        /// </summary>
        private IDocumentNode? GetOrCreateClusterOrHopsDocumentNode(GH_Document? document, bool isHops, Dictionary<string, IDocumentNode> externalisedHopsNodes, String hopsFilePath = null)
        {
            if (document == null) return null;

            // Reuse an existing node for a hops file that has already been loaded
            if (hopsFilePath != null && externalisedHopsNodes.TryGetValue(hopsFilePath, out var existing) && existing != null)
            {
                return existing;
            }

            if (!isHops)
                return new DocumentNode(logger); // ignore document for doc nodes which are nested clusters
            else
                return new DocumentNode(document, logger); // create new document node for hops nodes
        }

        /// <summary>
        /// Picks the container type by checking Hops first, then cluster, then scripting component.
        /// Anything else, including objects that are not GH_Components, throws
        /// InvalidOperationException. BuildTree calls it only for objects that pass its own type
        /// filters.
        /// </summary>
        private IContainerNode CreateContainerNode(IGH_DocumentObject obj, IDocumentNode parentDocumentNode)
        {
            if (obj is GH_Component comp)
            {
                if (comp.IsHops())
                    return new HopsContainerNode(comp.InstanceGuid, parentDocumentNode, logger);
                if (comp is GH_Cluster)
                    return new ClusterContainerNode(comp.InstanceGuid, parentDocumentNode, logger);
                if (comp.IsScriptingComponent())
                    return new ScriptComponentContainerNode(comp.InstanceGuid, parentDocumentNode, logger);
            }

            throw new InvalidOperationException("Unknown component type.");
        }

        /// <summary>
        /// This functions will check whether the selectedContainerNode is/has any kind of
        /// clone counterparts in the hierarchy 
        /// </summary>
        public bool GetEntangledSet(IContainerNode selectedContainerNode, out List<IDocumentNode>? entangledDocumentNodeSet, out List<IContainerNode>? entangledContainerSet)
        {
            entangledDocumentNodeSet = null;
            entangledContainerSet = null;

            // Returns false when the root has no descendant containers or when an exception is
            // caught. Otherwise it returns true even when nothing matched, and the two outputs
            // then stay null.
            var rootNodeContainerNodes = RootDocumentNode?.DescendantContainerNodes;

            if (rootNodeContainerNodes == null || !rootNodeContainerNodes.Any()) return false;
            

            try
            {

                // Use a HashSet to track processed hash values and avoid duplicates
                var clusterDocIds = new HashSet<string>();
                // Seeds the GroupId set with the selected cluster's own GroupId, so the final scan
                // gathers every cluster sharing it even when no hash matches.
                if (selectedContainerNode is ClusterContainerNode)
                {
                    clusterDocIds.Add(selectedContainerNode.DocumentNode.GroupId);
                }

                var processedHashes = new HashSet<int>();
                var cNodes = new List<IContainerNode>();

                // The two flags choose which containers count as candidates. For example,
                // clusterable but not hopable keeps cluster containers and any container whose
                // document is clusterable. When neither flag is set, only containers that are
                // neither clusters nor Hops and whose documents have neither flag are kept.
                bool selectedIsClusterable = selectedContainerNode.DocumentNode.IsClusterable;
                bool selectedIsHopsable = selectedContainerNode.DocumentNode.IsHopable;
                if (selectedIsClusterable && !selectedIsHopsable)
                {
                    cNodes = rootNodeContainerNodes != null ? rootNodeContainerNodes.Where(cn => cn is ClusterContainerNode || cn.DocumentNode.IsClusterable).ToList() : null;
                }
                else if (!selectedIsClusterable && selectedIsHopsable)
                {
                    cNodes = rootNodeContainerNodes != null ? rootNodeContainerNodes.Where(cn => cn is HopsContainerNode || cn.DocumentNode.IsHopable).ToList() : null;
                }
                else if (selectedIsClusterable && selectedIsHopsable)
                {
                    cNodes = rootNodeContainerNodes != null ? rootNodeContainerNodes.Where(cn => cn.DocumentNode.IsClusterable && cn.DocumentNode.IsHopable).ToList() : null;
                }
                else
                {
                    cNodes = rootNodeContainerNodes != null ? rootNodeContainerNodes.Where(cn => cn != null && cn.DocumentNode != null && !(cn is ClusterContainerNode) && !(cn is HopsContainerNode) && !cn.DocumentNode.IsClusterable && !cn.DocumentNode.IsHopable).ToList() : null;
                }
                

                // Traverse containerNodes to find matches
                string selectedHash = selectedContainerNode.DocumentNode.Sha1;   // can be empty
                foreach (var containerNode in cNodes)
                {
                    string currentHash = containerNode.DocumentNode.Sha1;

                    if (String.IsNullOrEmpty(currentHash)
                        || currentHash != selectedHash)
                        continue;
                    // A matching cluster is not added directly. Its GroupId is recorded, and the
                    // scan below then collects every cluster container with that GroupId.
                    if (containerNode is ClusterContainerNode)
                    {
                        clusterDocIds.Add(containerNode.DocumentNode.GroupId);
                        continue;
                    }

                    // Document nodes are deduplicated by hash code, while containers are always
                    // added. Two Hops containers sharing one document node give two containers but
                    // one document node.
                    var currentHashHash = containerNode.DocumentNode.GetHashCode();

                    if (processedHashes.Add(currentHashHash))
                    {
                        (entangledDocumentNodeSet ??= new List<IDocumentNode>()).Add(containerNode.DocumentNode);
                    }

                    (entangledContainerSet ??= new List<IContainerNode>()).Add(containerNode);
                    
                }

                // Big scan to identify equal Cluster Nodes but 
                // which refer to different containing documents
                var clusterNodes = rootNodeContainerNodes.Where(cn => cn is ClusterContainerNode);
                if (clusterNodes != null && clusterNodes.Any() 
                    && clusterDocIds is not null && clusterDocIds.Any())
                {
                    // Compares with the Eq extension against every recorded GroupId.
                    var matchingClusterNodes = clusterNodes.Where(cl => clusterDocIds.Any(clid => clid.Eq(cl.DocumentNode.GroupId)));
                    foreach (var clusterNode in matchingClusterNodes)
                    {
                        var currentHashHash = clusterNode.DocumentNode.GetHashCode();
                        if (processedHashes.Add(currentHashHash))
                        {
                            (entangledDocumentNodeSet ??= new List<IDocumentNode>()).Add(clusterNode.DocumentNode);
                        }

                        (entangledContainerSet ??= new List<IContainerNode>()).Add(clusterNode);
                    }
                }

                return true;
            }

            catch (Exception e)
            {
                logger?.Log("GetEntangledSet error", e,
                    "SelectedContainerNodeType", selectedContainerNode?.GetType()?.Name ?? "null",
                    "SelectedContainerNodeDisplayName", selectedContainerNode?.DisplayName ?? "(empty)");
                return false;
            }
        }

        /// <summary>
        /// Groups document nodes into candidates keyed by content hash, then gives each candidate
        /// the sets of candidates below it and above it. Script component nodes are grouped without
        /// being explored further. Cluster nodes are rekeyed through a per-canvas map. The result
        /// is ordered by depth and then by longest descendant path. Any error in the second phase
        /// returns null.
        /// </summary>
        public List<U>? GetDocumentActionGroups<U>(List<IDocumentNode>? startNodesOverride = null) where U : IDocumentActionGroup, new()
        {
            // Holds document node hash codes. A node reached by a second path is ignored, so a
            // candidate keeps the depth at which it was first reached.
            var visitedNodes = new HashSet<int>();
            var candidates = new Dictionary<string, U>();
            // Maps a canvas document GroupId to a map from a cluster document's stored GroupId to
            // the key used in candidates. The descendant and ancestor helpers read the same map to
            // find cluster children's keys.
            var sha1ByClusterDocIdByCanvasDocId = new Dictionary<string, Dictionary<string, string>>();

            void Traverse(IDocumentNode documentNode, int depth = 0)
            {
                try
                {
                    if (documentNode == null) return;

                    // The root, which has no parent containers, is keyed by GroupId, and every
                    // other node by Sha1. An empty key drops the node and leaves its subtree
                    // unvisited.
                    var documentNodeGroupId = documentNode.ParentContainers == null || !documentNode.ParentContainers.Any() 
                                            ? documentNode.GroupId : documentNode.Sha1;  //picks up the nodes who share the same content hash as the root 
                    if (String.IsNullOrEmpty(documentNodeGroupId)) return;

                    // Script component nodes are checked before the visited set, so they are never
                    // recorded there and their children are never traversed.
                    if (documentNode is DocumentNodeForScriptComponent)
                    {
                        var scriptCompNodesKey = documentNodeGroupId;
                        if (!candidates.ContainsKey(scriptCompNodesKey))
                        {
                            candidates[scriptCompNodesKey] = new U();
                            // The last argument is 0, since a script component has no descendant
                            // paths.
                            candidates[scriptCompNodesKey].Initialise(logger, depth, 0);
                        }

                        var existingCandidate = candidates[scriptCompNodesKey];
                        existingCandidate.Nodes.Add(documentNode);
                        
                        return;
                    }
                    
                    var nodeHash = documentNode.GetHashCode();
                    if (!visitedNodes.Add(nodeHash)) return;

                    // Nodes without objects are neither grouped nor descended into.
                    if (((DocumentNodeBase)documentNode).HasObjects)
                    {
                        // --- Special logic for cluster container siblings ---
                        var clusterParentContainers = documentNode.ParentContainers?.Where(cn => cn is ClusterContainerNode);
                        if (clusterParentContainers != null && clusterParentContainers.Any())
                        {
                            // We mutate the GroupId mirroring technique we do for ScriptComponents
                            // however here, we have to be more sophisticated - recording a list of stateful "redirects"
                            // so we know which ClusterNodes correspond to which parent doc hash
                            // first: Create or update the sha1-sha1 map
                            string parentGroupId = null;
                            string thisDocumentNodeGroupId = ((DocumentNodeBase)documentNode).GroupId; //the GroupId which is stored in the node (hardcoded when graph is created/updated)
                            foreach (var parentContainer in clusterParentContainers)
                            {
                                // Every cluster parent that has a canvas document contributes an
                                // entry. The first such canvas GroupId is the one used for the
                                // lookup below.
                                var parentCanvasDocNode = parentContainer.GetCanvasDocumentNode();
                                if (parentCanvasDocNode != null)
                                {
                                    string myParentGroupId = parentCanvasDocNode.GroupId;
                                    if (parentGroupId == null)
                                        parentGroupId = myParentGroupId;

                                    sha1ByClusterDocIdByCanvasDocId.Upsert(myParentGroupId, thisDocumentNodeGroupId, documentNodeGroupId);
                                    
                                }
                            }

                            // Second: Use the map to re-assing the documentNodeGroupId
                            var erster = clusterParentContainers.First();
                            var erstersClusterNodeGroupId = erster.DocumentNode.GroupId;

                            // If no cluster parent yields a canvas node, parentGroupId stays null
                            // and this lookup throws. The catch below then logs the error and
                            // skips this node and its subtree.
                            documentNodeGroupId = sha1ByClusterDocIdByCanvasDocId[parentGroupId][thisDocumentNodeGroupId];
                        }

                        // Ensure candidate exists
                        if (!candidates.ContainsKey(documentNodeGroupId))
                        {
                            candidates[documentNodeGroupId] = new U();
                            // Length of the longest non-empty descendant container path, or 0 when
                            // there are none. Paths of lengths 1, 3 and 2 give 3. It is computed
                            // only from the node that first creates the candidate.
                            var maxPath = documentNode.DescendantContainerPaths
                                              ?.Where(p => p != null && p.Any())
                                              .Select(p => p.Count)
                                              .DefaultIfEmpty(0)
                                              .Max() ?? 0;

                   

                            candidates[documentNodeGroupId].Initialise(logger, depth, maxNumDescendants: maxPath);
                        }

                        var existingCandidate = candidates[documentNodeGroupId];
                        existingCandidate.Nodes.Add(documentNode);


                        foreach (var childContainer in documentNode.ChildContainers)
                        {


                            Traverse(childContainer.DocumentNode, depth + 1);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger?.Log("Error in Traverse in GetDocumentActionGroups", e,
                        "depth", depth,
                        "DocumentNodeDafaultName", documentNode?.DefaultName ?? "null",
                        "DocumentType", documentNode?.GetType()?.Name ?? "null");
                    return;
                }
            }

            
            // Cached data on every descendant document node is cleared before any key is read in
            // the traversal.
            var allNodes = RootDocumentNode.DescendantDocumentNodes;
            if (allNodes != null && allNodes.Any())
            {
                foreach (var node in allNodes)
                {
                    node.ClearCachedData();
                }
            }

            // Each override start node is traversed at depth 0. The visited set is shared, so
            // overlapping subtrees are grouped only once.
            if (startNodesOverride != null && startNodesOverride.Any())
            { 
                foreach (var node in startNodesOverride)
                {
                    Traverse(node);
                }
            }
            else
            {
                Traverse(RootDocumentNode);
            }


            try
            {
                // Downstream sets are filled only after every candidate exists, because the helper
                // looks keys up in the complete dictionary.
                foreach (var candidate in candidates.Values)
                {
                    // Find all descendant candidates by traversing each child node
                    var descendants = new HashSet<U>();
                    foreach (var node in candidate.Nodes)
                    {
                        AddDescendantCandidates(node, descendants, candidates, sha1ByClusterDocIdByCanvasDocId);
                                             
                    }
                    candidate.Downstream = descendants.Cast<IDocumentActionGroup>().ToList();
                }

                foreach (var candidate in candidates.Values)
                {
                    var ancestors = new HashSet<U>();
                    foreach (var node in candidate.Nodes)
                    {
                        AddAncestorCandidates(node, ancestors, candidates, sha1ByClusterDocIdByCanvasDocId);
                    }
                    candidate.Upstream = ancestors.Cast<IDocumentActionGroup>().ToList();
                }

                // Shallower candidates come first. Among candidates at depth 1, one with
                // MaxDescendantsLength 3 comes before one with 1.
                return candidates?.Values.OrderBy(c => c.Depth).ThenByDescending(c => c.MaxDescendantsLength).ToList();

            }
            catch (Exception e)
            {
                logger?.Log("GetDocumentActionGroups", e);
                return null;
            }
        }

        /// <summary>
        /// Helper functions operating on top of the document action groups candidates
        /// </summary>
        private void AddDescendantCandidates<U>(IDocumentNode node, HashSet<U> descendants, Dictionary<string, U> candidates, Dictionary<string, Dictionary<string, string>> sha1ByClusterDocIdByCanvasDocId) where U : IDocumentActionGroup, new()
        {
            try
            {
                if (node.ChildContainers == null || !node.ChildContainers.Any())
                    return;

                // Cluster children are looked up under a canvas key. At the root that key is the
                // node's GroupId. Elsewhere it is the GroupId of the canvas above the first parent
                // container, taken only when this node has cluster children.
                string parentGroupIdForClusterChidlren = null;
                if (node.ParentContainers == null || !node.ParentContainers.Any())
                    parentGroupIdForClusterChidlren = node.GroupId;
                else if (node.ChildContainers.Any(cn => cn is ClusterContainerNode))
                {
                    var canvasDocNode = node.ParentContainers.FirstOrDefault()?.GetCanvasDocumentNode();
                    parentGroupIdForClusterChidlren = canvasDocNode?.GroupId; //only for a cluster will the node.Sha1 not equal child.Sha1
                }
                    
                
                foreach (var childContainer in node.ChildContainers)
                {
                    var childDocumentNode = childContainer.DocumentNode;
                    
                    // Children without objects were never grouped by Traverse, so they are skipped
                    // here as well.
                    if (childDocumentNode is DocumentNodeBase documentNodeBase && (!documentNodeBase.HasObjects))
                        continue;
                        
                    string childNodeHash;
                    // A cluster child is rekeyed through the map when both levels of the map hold
                    // an entry. Every other child is keyed by its Sha1, the same rule Traverse
                    // uses for non-root nodes.
                    if (childContainer is ClusterContainerNode && !string.IsNullOrEmpty(parentGroupIdForClusterChidlren) && sha1ByClusterDocIdByCanvasDocId != null &&
                        sha1ByClusterDocIdByCanvasDocId.ContainsKey(parentGroupIdForClusterChidlren) && sha1ByClusterDocIdByCanvasDocId[parentGroupIdForClusterChidlren].ContainsKey(childDocumentNode.GroupId))
                    {
                        childNodeHash = sha1ByClusterDocIdByCanvasDocId[parentGroupIdForClusterChidlren][childDocumentNode.GroupId];
                    }
                    else
                    {
                        childNodeHash = childDocumentNode.Sha1;

                    }
                    if (!string.IsNullOrEmpty(childNodeHash))
                    {
                        var childGroup = candidates[childNodeHash];
                        if (descendants.Add(childGroup))
                        {
                            AddDescendantCandidates(childDocumentNode, descendants, candidates, sha1ByClusterDocIdByCanvasDocId);
                        }
                    }
                    else
                    {
                        logger?.Log("Found null child hash in AddDescendantCandidates", "InstanceGuid", childContainer?.InstanceId.ToString() ?? "null");
                    }

                }
            }
            catch (Exception e)
            {
                logger?.Log("AddDescendantCandidates error", e);
            }
        }

        /// <summary>
        /// Walks upward through parent containers, mirroring the descendant helper. Parent keys
        /// that are missing from candidates are ignored through ContainsKey rather than throwing.
        /// </summary>
        private void AddAncestorCandidates<U>(IDocumentNode node, HashSet<U> ancestors, Dictionary<string, U> candidates, Dictionary<string, Dictionary<string, string>> sha1ByClusterDocIdByCanvasDocId) where U : IDocumentActionGroup, new()
        {
            try
            {
                if (node.ParentContainers == null || !node.ParentContainers.Any())
                    return;

                string parentGroupIdForClusterChidlren = null;
                if (node.ParentContainers == null || !node.ParentContainers.Any())
                    parentGroupIdForClusterChidlren = node.GroupId;
                else if (node.ChildContainers.Any(cn => cn is ClusterContainerNode))
                {
                    var canvasDocNode = node.ParentContainers.FirstOrDefault()?.GetCanvasDocumentNode();
                    parentGroupIdForClusterChidlren = canvasDocNode?.GroupId; //only for a cluster will the node.Sha1 not equal child.Sha1
                }

                foreach (var container in node?.ParentContainers)
                {
                    var parentDocumentNode = container.ParentDocumentNode;

                    if (parentDocumentNode is DocumentNodeBase documentNodeBase && (!documentNodeBase.HasObjects))
                        continue;


                    string parentNodeHash;
                    // A parent is keyed in one of three ways: through the cluster map when it has
                    // an entry; by GroupId when the parent is the root, matching how Traverse keys
                    // the root; and by Sha1 otherwise.
                    if (container is ClusterContainerNode && !string.IsNullOrEmpty(parentGroupIdForClusterChidlren) && sha1ByClusterDocIdByCanvasDocId != null &&
                        sha1ByClusterDocIdByCanvasDocId.ContainsKey(parentGroupIdForClusterChidlren) && sha1ByClusterDocIdByCanvasDocId[parentGroupIdForClusterChidlren].ContainsKey(parentDocumentNode.GroupId))
                    {
                        parentNodeHash = sha1ByClusterDocIdByCanvasDocId[parentGroupIdForClusterChidlren][parentDocumentNode.GroupId];
                    }
                    else if (parentDocumentNode.ParentContainers == null || !parentDocumentNode.ParentContainers.Any())
                    {
                        parentNodeHash = parentDocumentNode.GroupId;
                    }
                    else
                    {
                        parentNodeHash = ((DocumentNodeBase)parentDocumentNode).Sha1;
                    }

                    if (candidates.ContainsKey(parentNodeHash))
                    {
                        var childGroup = candidates[parentNodeHash];
                        if (ancestors.Add(childGroup))
                        {
                            AddAncestorCandidates(
                                parentDocumentNode,
                                ancestors,
                                candidates, sha1ByClusterDocIdByCanvasDocId
                            );
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger?.Log("AddAncestorCandidates error", e);
            }
        }




        /// <summary>
        /// Groups container nodes whose document revision slug is in distinctSlugs. Containers are
        /// grouped by the document's file path when it has one, and by document id plus Sha1
        /// otherwise. Each group then gets its downstream groups, and the result is ordered by
        /// depth.
        /// </summary>
        public List<V>? GetContainerActionGroups<V>(IEnumerable<string> distinctSlugs, List<IContainerNode>? startNodesOverride = null) where V : IContainerActionGroup, new()
        {
            // Holds document node hash codes. After the first container reaches a shared document
            // node, later containers of that node stop here and are not added to any group.
            var visitedDocumentNodes = new HashSet<int>();
            var candidates = new List<V>();
            var candidateLookup = new Dictionary<int, V>();


            void Traverse(IContainerNode containerNode, int depth = 0)
            {
                var documentNode = containerNode.DocumentNode;

                if (documentNode is null) return;
                var documentNodeHash = documentNode.GetHashCode();

                if (!visitedDocumentNodes.Add(documentNodeHash)) return;

                var revision = documentNode.Revision;
                if (revision is not null)
                {
                    // Grouping needs a revision, a document id and a slug in the list. The
                    // recursion below still runs for nodes that fail any of these.
                    if ( documentNode.DocumentId != null && distinctSlugs != null && distinctSlugs.Contains(revision.Slug))
                    {
                        var matchIdentifier = containerNode.InstanceId;
                        var containerNodeDocId = documentNode.DocumentId.Value;
                        var sha1 = documentNode.Sha1;
                        var hostDocumentId = containerNode.GetHostDocumentNode().DocumentId;

                        int? childHash = null;

                        //scenario 1 - document nodes with filepaths 
                        //these have guaranteed numbering regime
                        //and are what we're optimising for
                        if (documentNode is DocumentNode dn
                            && !string.IsNullOrEmpty(dn?.FilePath))
                        {
                            // File-path hashing comes first, so containers of the same
                            // externalised file fall into one group wherever they sit.
                            childHash = GenerateHash(dn.FilePath);
                        }
                       
                        //scenario 2: non - externalise doc nodes with sha1s
                        //(you can't have sha1s with external hops or clusters)
                        //we use a different mechanism for these
                        else if (!string.IsNullOrEmpty(sha1))
                        {
                            // Nodes without a file path are keyed by document id and content hash
                            // together.
                            childHash = GenerateHash(containerNodeDocId, sha1);
                        }


                        if (childHash.HasValue) //if distinct - create a new group, otherwise extend the current one
                        {
                            if (candidateLookup.TryGetValue(childHash.Value, out var existingCandidate))
                            {
                                //extend existing group
                                existingCandidate.ContainerNodes.Add(containerNode);
                            }
                            else
                            {
                                var newCandidate = new V();
                                // A new group is initialised with every parent container of the
                                // document node, including those whose traversal was stopped by
                                // the visited check.
                                newCandidate.Initialise(logger, depth, documentNode.ParentContainers.ToArray());
                                candidates.Add(newCandidate);
                                candidateLookup[childHash.Value] = newCandidate;
                            }
                        }
                        else
                        {
                            logger?.Log("null child SHA1 in GetContainerActionGroups",
                                "DocumentId", containerNodeDocId.ToString());
                        }                        
                    }
                }

                foreach (var childContainer in documentNode.ChildContainers)
                {
                    Traverse(childContainer, depth + 1);
                }
            }

            var allNodes = RootDocumentNode.DescendantDocumentNodes;
            if (allNodes != null && allNodes.Any())
            {
                foreach (var node in allNodes)
                {
                    node.ClearCachedData();
                }
            }

            // When no override is given, traversal starts at the root's child containers, so the
            // root document itself is never grouped.
            foreach (var child in startNodesOverride != null && startNodesOverride.Any() 
                            ? startNodesOverride.ToList()
                            : RootDocumentNode.ChildContainers)
            {
                Traverse(child);
            }

            foreach (var candidate in candidates)
            {
                var descendants = new HashSet<V>();
                foreach (var node in candidate.ContainerNodes)
                {
                    AddContainerActionGroupDescendants(node.DocumentNode, descendants, candidates);
                }
                candidate.Downstream = descendants.Cast<IContainerActionGroup>().ToList();
            }

            return candidates.OrderBy(c => c.Depth).ToList();
        }

        /// <summary>
        /// Finds a child's group by a linear search for a container whose DocumentNode is the same
        /// reference. Descent stops at any child that has no group, or whose group is already in
        /// the set, so descendants below an ungrouped child are not reached.
        /// </summary>
        private void AddContainerActionGroupDescendants<V>(IDocumentNode node, HashSet<V> descendants, List<V> candidates) where V : IContainerActionGroup
        {
            foreach (var childContainer in node.ChildContainers)
            {
                var childNode = childContainer.DocumentNode;
                var childGroup = candidates.FirstOrDefault(c => c.ContainerNodes.Any(n => n.DocumentNode == childNode));

                if (childGroup != null && descendants.Add(childGroup))
                {
                    AddContainerActionGroupDescendants(childNode, descendants, candidates);
                }
            }
        }


        /// <summary>
        /// Update the hash function - which can produce a unique integer hash
        /// from different source data
        /// </summary>

        //A document action group refers to a row of NODES which have the same CONTENT
        //  i.e. each document node has its combinatorial content hash - where if you edit one node
        //      the hash updates to reflect this change
        //  so a row of nodes which have the same content hash will always have the same arrangement of
        //      child containers - and the same set of collections of descendant nodes on each child path
        //This means that when we count upstream dependent (descendant) and downstream affecting (ancestor)
        //  variables - we can compute it purely in terms of the content hash - since all nodes with the same
        //  content hash will have the same descendants and ancestors (by definition)


        //A container action group refers to a level of container nodes which (due to 
        //      event-driven-event scripting behaviour) have exactly the same content
        //This means that
        // 1. they are all of the same container node type
        // 2. they all have the same document node content
        //      this means - they all have the same sub-container stack - andently - under each of these 
        //              sub containers - all of the same content down the line
        //                     this means that when we measure action/dependency sizes for containers we
        //                          can easily use the count 

        private int GenerateHash(Guid documentId, string childSha1, Guid hostDocumentId)
        {
            //this hash changes when you move root doc node to another part of the tree (any doc node)
            return (((17 * 23) + documentId.GetHashCode()) * 23 + childSha1.GetHashCode()) * 23 + hostDocumentId.GetHashCode();
        }

        /// <summary>
        /// Folds the two hash codes in with a multiplier of 23, wrapping on overflow. With hash
        /// codes 1 and 2, it gives (391 + 1) * 23 + 2 = 9018. Different inputs can give the same
        /// int, and their containers then land in one group.
        /// </summary>
        private int GenerateHash(Guid documentId, string childSha1)
        {
            //this hash changes when you move a doc node to another part of the tree
            return ((17 * 23) + documentId.GetHashCode()) * 23 + childSha1.GetHashCode();
        }

        /// <summary>
        /// Returns 391 plus the path's hash code, so a path hashing to 9 gives 400. String hash
        /// codes in .NET are not guaranteed to stay the same between process runs.
        /// </summary>
        private int GenerateHash(string filePath)
        {
            return (17 * 23) + filePath.GetHashCode();
        }

        /// <summary>
        /// Collects every document node whose Depths collection contains the given depth, walking
        /// all child containers from the root.
        /// </summary>
        public List<IDocumentNode> GetDocumentNodesByDepth(int specifiedDepth)
        {
            var nodesAtDepth = new List<IDocumentNode>();

            void Traverse(IDocumentNode documentNode)
            {
                if (documentNode.Depths.Contains(specifiedDepth)) nodesAtDepth.Add(documentNode);
                foreach (var containerNode in documentNode.ChildContainers)
                {
                    Traverse(containerNode.DocumentNode);
                }

            }

            Traverse(RootDocumentNode);

            return nodesAtDepth;
        }


        /// <summary>
        /// A leaf is a node with no child containers. Null document nodes below a container are
        /// skipped.
        /// </summary>
        public List<IDocumentNode> GetLeafDocumentNodes()
        {
            var leafNodes = new List<IDocumentNode>();

            void Traverse(IDocumentNode node)
            {
                if (node == null) return;

                bool hasChildContainers = node.ChildContainers.Count != 0;
                if (!hasChildContainers)
                {
                    leafNodes.Add(node);
                }
                else
                {
                    foreach (var containerNode in node.ChildContainers)
                    {
                        Traverse(containerNode.DocumentNode);
                    }
                }
            }

            Traverse(RootDocumentNode);
            return leafNodes;
        }



        /// <summary>
        /// Only DocumentNode instances are handled. The node gets a new document id, and each
        /// distinct direct parent document is flagged as modified. Grandparents are not flagged.
        /// </summary>
        public void Disentangle(IDocumentNode documentNode)
        {
            if (!(documentNode is DocumentNode dn)) return;
            
            dn.GenerateNewDocumentId();
            //any doc nodes above this - are no longer identical to their twins
            if (documentNode.ParentContainers != null && documentNode.ParentContainers.Any(pc => pc.ParentDocumentNode != null))
            {
                var parents = documentNode.ParentContainers
                               .Where(pc => pc.ParentDocumentNode != null)
                               .Select(pc => pc.ParentDocumentNode)
                               .Distinct();
               foreach (var parent in parents)
               {
                    parent.IsModified = true;
               }
            }
        }

        
        /// <summary>
        /// For each externalised Hops container whose document has a revision, the file path is set
        /// to "slug/version", for example slug "walls" and version 3 give "walls/3". processedNodes
        /// compares by reference, so a document node shared by several Hops containers is walked
        /// once.
        /// </summary>
        public void TraverseAndSetSlugVersionHopsPaths()
        {
            var processedNodes = new HashSet<IDocumentNode>();

            void Traverse(IDocumentNode node)
            {
                if (node == null || !processedNodes.Add(node)) return;

                foreach (var containerNode in node.ChildContainers)
                {

                    // Set the filepath if we know what the slug and version for this hops node are
                    if (containerNode is HopsContainerNode hopsComponentNode)
                    {
                        
                        var v = hopsComponentNode.DocumentNode?.Revision;
                        if (v != null && hopsComponentNode.IsExternalised)
                        {
                            string hopsFilePath = $"{v.Slug}/{v.Version}";
                            hopsComponentNode.SetFilePath(hopsFilePath);                            
                        }
                        
                    }              
                    Traverse(containerNode.DocumentNode);
                }
            }

            Traverse(RootDocumentNode);
        }

        /// <summary>
        /// Walks the tree from the root and internalises externalised clusters depth first, so
        /// nested clusters are internalised before the clusters that contain them. Externalised
        /// Hops subtrees are not entered. There is no visited set, so a shared node is processed
        /// once for each path that reaches it.
        /// </summary>
        public void TraverseAndInternalise()
        {

            void Traverse(IDocumentNode documentNode)
            {
                var childContainers = documentNode.ChildContainers;
                // Captured before the loop, so the parent list read at the end is the one the node
                // had before any internalising.
                var parentContainers = documentNode.ParentContainers;

                foreach (var containerNode in childContainers)
                {
                    // Externalised hops nodes are left as they are
                    if (containerNode is HopsContainerNode hopsComponentNode && hopsComponentNode.IsExternalised)
                        continue;

                    //Expand stuff inside the container
                    if (containerNode.DocumentNode != null)
                        Traverse(containerNode.DocumentNode); //discover more
 
                    if (containerNode is ClusterContainerNode clusterNode && clusterNode.IsExternalised)
                    {
                        //this call might cause the document node to be changed - i.e. it now effectively creates a new
                        // document - which then is re-synced to become a newly instanced "cluster"
                        clusterNode.Internalise();
                    }
                }

                //UPDATING CODE
                //when we internalise a node at the top - this may break downstream HOPS containers with 
                //parent stale document nodes (i.e. they are pointing to the old version of the document rather than the 
                //new synchronised one)

                //so - we're checking for any subdocs which don't have the latest version - and resynchonising them
                foreach (var containerNode in parentContainers)
                {
                    // Re-points each non-externalised Hops parent at the current GH_Document of
                    // its own document node.
                    if (containerNode is HopsContainerNode hopsComponentNode2 
                        && !hopsComponentNode2.IsExternalised 
                        && hopsComponentNode2.DocumentNode is DocumentNode dn)
                    {
                        {
                            hopsComponentNode2.UpdateDocument(dn.Document);
                        }
                    }
                }
            }
            Traverse(RootDocumentNode);
        }




        /// <summary>
        /// Unlinks the container's document node from parents whose document is null, removes a
        /// cluster from the Copies of all its copies, and finally clears every parent link of the
        /// document node. Iteration uses ToList snapshots because the loops remove items from the
        /// lists they read.
        /// </summary>
        private void RemoveNodeWithCopies(IContainerNode containerNode)
        {
            foreach (var parent in containerNode.DocumentNode.ParentContainers
                                                .Where(pc => pc != null && pc.ParentDocumentNode != null).ToList())
            {
                var parentDoc = parent.ParentDocumentNode;
                if (parentDoc.DocumentIsNull)
                {
                    //remove link to parent doc (e.g. hops)
                    parent.DocumentNode.ParentContainers.Remove(parent);
                    parentDoc?.ChildContainers.Remove(parent);
                }
            }

            if (containerNode is ClusterContainerNode cNode)
            {
                foreach (var copy in cNode.Copies.ToList())
                {
                    copy.Copies.Remove(cNode);
                }
            }

            containerNode.DocumentNode.ParentContainers.Clear();
        }

        /// <summary>
        /// Walks the tree, starting from the override node or from the root. Child containers with
        /// a null document node are skipped. Children whose GH document is null are collected
        /// rather than recursed into, and healthy children are recursed into first. Unlinking
        /// happens after the loop, so the child list is not changed while it is being read.
        /// </summary>
        public void TraverseAndRemoveNullNodesWithCopies(IDocumentNode? nodeOverride = null)

        {
            var currentNode = nodeOverride != null ? nodeOverride : RootDocumentNode;
            var brokenNodes = new List<IContainerNode>();

            if (currentNode.ChildContainers == null || currentNode.ChildContainers.Count == 0) return;

            try
            {
                foreach (var childContainer in currentNode.ChildContainers.Where( c=> c != null && c.DocumentNode != null).ToList())
                {
                    var childDocumentNode = childContainer.DocumentNode;

                    if (childDocumentNode.DocumentIsNull)
                    {
                        brokenNodes.Add(childContainer);
                    }
                    else
                    {
                        TraverseAndRemoveNullNodesWithCopies(childDocumentNode);
                    }


                    // A child's parent links are dropped wherever the parent container's document
                    // is null, whether or not the child itself is broken.
                    foreach (var parent in childDocumentNode.ParentContainers.ToList())
                    {
                        var parentDoc = parent.ParentDocumentNode;
                        if (parentDoc.DocumentIsNull)
                        {
                            //remove link to parent doc (e.g. hops)
                            childDocumentNode.ParentContainers.Remove(parent);

                            parentDoc?.ChildContainers.Remove(parent);
                        }
                    }
                }

                // Broken containers are unlinked only after the loop. If an exception is raised
                // earlier, the catch logs it and the containers collected so far are not removed.
                foreach (var brokenNode in brokenNodes)
                {
                    RemoveNodeWithCopies(brokenNode);
                }

            }
            catch (Exception e)
            {
                var brokenNodesNickNames = brokenNodes?.Where( n => n != null)?.Select(n => n.NickName ?? "empty nickname");
                logger?.Log("TraverseAndRemoveNullNodesWithCopies error", e,
                            "nodeOverrideDefaultName", nodeOverride?.DefaultName ?? "null",
                            "brokenNodesCount", brokenNodes?.Count ?? 0,
                            "brokenNodesNickNames", brokenNodesNickNames == null ? "(none)" : string.Join(",", brokenNodesNickNames));
            }
        }
    }
}
