/*
 * Represents a Hops component on the canvas as a container node linked to a document node, with
 * the component's Hops path as its file path; FilePath gives null when the component reports no
 * path or an empty one. ReplaceDocumentNode moves the parent-container link from the old document
 * node to the new one. An embedded definition's document is then pushed into the component, and an
 * externalised one gets its path updated. The canvas document node's cached data is cleared
 * afterwards. Save writes each externalised file once per shared set of paths. Disconnect stores
 * the document as an encoded schema on the component.
 */
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;

namespace DefinitionLibrary.Hierarchy
{
  public class HopsContainerNode : ContainerNode
  {
    #region override members

    public override string ContainerTypeStr { get { return "Hops"; } }
    public override string FilePath
    {
      get
      {
        string filePath;
        if (!Component.GetHopsPath(out filePath) || string.IsNullOrEmpty(filePath)) { return null; }
        return filePath;
      }
    }
    #endregion override members

    public HopsContainerNode(Guid instanceId, IDocumentNode parentDocumentNode, IFileLogger logger)
      : base(instanceId, parentDocumentNode, logger) { }

    #region public methods

    public override bool ReplaceDocumentNode(IDocumentNode newDocumentNode, string nickName, string description, bool newIsExternalised, string filePath = null)
    {
      // Captured before any change so the catch block can log the old group id and relink the old
      // node.
      var oldGroupId = DocumentNode?.GroupId;
      var oldDocumentNode = DocumentNode;
      try
      {
        var component = Component;
        // A nickname equal to the default Hops nickname is ignored, so the component keeps its
        // current name.
        if (!string.IsNullOrEmpty(nickName) && !nickName.Eq(CanvasContext.DefaultHopsNickName))
        {
          component.NickName = nickName;
        }
        
        // Detach from old document node
        if (DocumentNode != null) { DocumentNode.RemoveParentContainer(this); }
        // Attach new document node
        if (newDocumentNode != null)
        {
          DocumentNode = newDocumentNode;
          newDocumentNode.AddParentContainer(this);
          // Only a concrete DocumentNode carries a GH_Document to push; UpdateDocument itself
          // returns early when externalised.
          if (newDocumentNode is DocumentNode externalDocumentNode) { this.UpdateDocument(externalDocumentNode.Document); }
        }
        // An explicit filePath wins over the new node's own FilePath.
        if (newIsExternalised)
        { 
          // update filepath
          if (!string.IsNullOrEmpty(filePath)) { component.SetHopsPath(filePath); }
          else if (newDocumentNode != null) { component.SetHopsPath(((DocumentNode)newDocumentNode).FilePath); }
        }
        // Runs after the relinking, so cached data is rebuilt against the new document node.
        this.GetCanvasDocumentNode().ClearCachedData();
        return true;
      }
      catch (Exception e)
      {
        // Only the document node link is restored here; a nickname or Hops path set before the
        // exception stays as set.
        if (!ReferenceEquals(DocumentNode, oldDocumentNode)) { DocumentNode.RemoveParentContainer(this); DocumentNode = oldDocumentNode; oldDocumentNode?.AddParentContainer(this); }
        logger?.Log("Error in replacing document node in Hops container", e, "OldDocumentGroupId", oldGroupId, "NewDocumentGroupId", newDocumentNode?.GroupId, "InstanceId", InstanceId); return false;
      }
    }

    // Must happen only if hops container is embedded
    public void UpdateDocument(GH_Document document)
    {
      if (IsExternalised) { return; }
      // The host document node's document is passed alongside the incoming one.
      this.GetCanvasDocumentNode().ClearCachedData();
      var curDocument = ((DocumentNodeBase)GetHostDocumentNode())?.Document;
      string contentFormatString;
      Component.UpdateDocument(document, curDocument, out contentFormatString, logger);
    }

    public void Save(HashSet<string> savedHops)
    {
      // Embedded definitions live inside the component, so only externalised ones are written to
      // disk.
      if (!IsExternalised) { return; }
      string filepath;
      Component.GetHopsPath(out filepath);
      filepath = filepath.Trim();
      // The set is shared across containers, so several Hops components pointing at the same file
      // save it once; trimming makes "a.gh " and "a.gh" count as one path.
      if (savedHops.Contains(filepath)) { return; }
      ((DocumentNode)DocumentNode).Save(filepath, DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged);
      savedHops.Add(filepath);
    }

    public void SetFilePath(string filePath)
    {
      Component.SetHopsPath(filePath);
      if (!filePath.IsPlaceHolder())
      {
        DefinitionLibrary.Shared.Extensions.IsUrl(filePath);
      }
    }

    #endregion public methods

    #region override methods

    public override string DisplayName => NickName;
    public override string Description
    {
      get
      {
        if (!string.IsNullOrEmpty(DocumentNode.Description) && !DocumentNode.Description.Eq(CanvasContext.DefaultDocumentDescription))
          { return DocumentNode.Description; }
        else { return null; }
      }
      protected set { }
    }

    public override bool Disconnect(bool disentangle = true)
    {
      base.Disconnect(true);
      string schema;
      // Update to schema variable on the hops component
      if (IsExternalised && DefinitionLibrary.Extensions.EncodeGHDocumentToAlgoBase64(((DocumentNode)DocumentNode).Document, out schema, logger)
        && DefinitionLibrary.Extensions.SetHopsSchema(Component, schema))
      {
        // Update to nickname
        Component.NickName = CanvasContext.DefaultHopsNickName;
      }
      return true;
    }

    #endregion override methods

  }
}
