/*
 * Container node for a script component, whose linked data lives inside the component, so FilePath
 * is null and it never counts as externalised. Description and ConnectionString are stored
 * differently per Rhino version and script language. In Rhino 7 IronPython they are markdown and a
 * connection string inside the document node's GhPython source, and in Rhino 7 C# the description
 * is TooltipDesc. In Rhino 8 one storage string holds the description, a marker line, then the
 * connection string as its last line. ContentFormat is read from the component once and cached.
 * Disconnect clears the stored text.
 */
using DefinitionLibrary.Shared;
using Grasshopper.Kernel;
using System;
using System.Linq;
using DefinitionLibrary.Document;

namespace DefinitionLibrary.Hierarchy
{
  public class ScriptComponentContainerNode : ContainerNode
  {
    #region override properties

    public override string ContainerTypeStr { get { return "script component"; } }

    #endregion override properties

    #region public properties

    public ContentFormat ContentFormat
    {
      get
      {
        // Unknown counts as not yet read, so a component whose format stays Unknown is queried
        // again on each access.
        if (contentFormat != ContentFormat.Unknown) { return contentFormat; }
        var comp = (GH_Component)Component;
        contentFormat = comp.GetContentFormat();
        return contentFormat;
      }
    }
    private ContentFormat contentFormat;

    public override bool IsExternalised { get { return false; } }
    public override bool HasPlaceholder { get { return false; } }
    public static string ConnectionStringSubstring = "DefinitionLibrary connection string:";
    public static string OriginalInfoSubstring = "Original info:";

    #endregion public properties

    #region constructors

    public ScriptComponentContainerNode(Guid instanceId, IDocumentNode parentDocumentNode, IFileLogger logger)  
      : base(instanceId, parentDocumentNode, logger) { }

    #endregion constructors

    #region override methods

    public override string FilePath { get { return null; } }

    public string StorageString 
    {
      get { return ((GH_Component)Component).ScriptStorageString(); }
      set
      {
        bool isRhino8 = ((GH_Component)Component).IsRhino8();
        // Rhino 7
        if (!isRhino8)
        {
          if (ContentFormat == ContentFormat.CSharp)
          {
            ((GH_Component)Component).Description = value;
          }
        }
        // Rhino 8
        else if(isRhino8)
        {
          ((dynamic)Component).Tooltip = value;
        }
      }
    }
    public override string Description
    {
      get
      {
        bool isRhino8 = ((GH_Component)Component).IsRhino8();
        string value = null;
        // Rhino 7
        if (!isRhino8)
        {
          if (ContentFormat == ContentFormat.IronPython)
          {
            value = ((DocumentNodeForScriptComponent)DocumentNode)?.RawGhPythonSourceCode?.ReadInitialMarkdown();
          }
          else if (contentFormat == ContentFormat.CSharp)
          {
            value = ((dynamic)Component).TooltipDesc;
          }
        }
        // Rhino 8
        else
        {
          string storageString = StorageString;
          if (string.IsNullOrEmpty(storageString)) { return null; }
          // Example: "Adds two numbers", a blank line, the marker, then "abc"; the text before the
          // marker, trimmed of newline characters, gives "Adds two numbers". Without a marker the
          // whole string is the description.
          var idx = storageString.IndexOf(ConnectionStringSubstring);
          value = idx < 0 ? storageString : storageString.Substring(0, idx).Trim(Environment.NewLine.ToCharArray());
        }
        // A value equal to the default text for this version and language counts as no description
        // and yields null, as do formats not listed.
        if (!isRhino8 && ContentFormat == ContentFormat.CSharp && !value.Eq(CanvasContext.DefaultRhino7CSharpDescription))
        { return value; }
        if (!isRhino8 && ContentFormat == ContentFormat.IronPython && !value.Eq(CanvasContext.DefaultRhino7PythonDescription))
        { return value; }
        if (isRhino8 && ContentFormat == ContentFormat.CSharp && !value.Eq(CanvasContext.DefaultRhino8CSharpDescription))
        { return value; }
        if (isRhino8 && ContentFormat == ContentFormat.IronPython && !value.Eq(CanvasContext.DefaultRhino8IronPythonDescription))
        { return value; }
        if (isRhino8 && ContentFormat == ContentFormat.Python3 && !value.Eq(CanvasContext.DefaultRhino8Python3Tooltip))
        { return value; }
        else { return null; }
      }
      protected set
      {
        bool isRhino8 = ((GH_Component)Component).IsRhino8();
        // Rhino 7
        if (!isRhino8)
        {
          if (ContentFormat == ContentFormat.IronPython)
          {
            var sourceCode = ((DocumentNodeForScriptComponent)DocumentNode)?.RawGhPythonSourceCode;
            if(sourceCode == null) { return; }
            sourceCode.InsertMarkdown(value);
            return;
          }
          else if (ContentFormat == ContentFormat.CSharp)
          {
            ((dynamic)Component).TooltipDesc = value;
            return;
          }
        }
        // Rhino 8
        else
        {
          // Insert value to the top, but before cPython connection string, if one is present
          var oldStorageString = StorageString;
          // A connection string exists only when the marker is present, and is then taken as the
          // last line.
          var oldConnectionString = oldStorageString.IndexOf(ConnectionStringSubstring) < 0
            ? "" : oldStorageString.Split(Environment.NewLine).Last();
          // Lays out value, blank line, marker and connection string, so the getters can split it
          // back: last line for the connection string, text before the marker for the description.
          StorageString = string.IsNullOrEmpty(oldConnectionString) ? value
            : string.Join(Environment.NewLine, new string[]
          {
            value, Environment.NewLine + ConnectionStringSubstring, oldConnectionString,
          });
        }
      }
    }
    public string ConnectionString
    {
      get
      {
        bool isRhino8 = ((GH_Component)Component).IsRhino8();
        if (ContentFormat == ContentFormat.IronPython && !isRhino8)
        {
          var sourceCode = ((DocumentNodeForScriptComponent)DocumentNode)?.RawGhPythonSourceCode;
          if (sourceCode == null) { return null; }
          return sourceCode.ReadConnectionString();
        }
        else
        {
          string storageString = StorageString;
          if (string.IsNullOrEmpty(storageString)) { return null; }
          if (storageString.IndexOf(ConnectionStringSubstring) < 0) { return null; }
          // Relies on the setters always writing the connection string as the final line.
          return storageString.Split(Environment.NewLine).Last();
        }
      }
      set
      {
        bool isRhino8 = ((GH_Component)Component).IsRhino8();
        var docNode = (DocumentNodeForScriptComponent)DocumentNode;
        // Without a document node nothing is written, in either version.
        if (docNode == null) { return; }
        if (ContentFormat == ContentFormat.IronPython && !isRhino8)
        {
          docNode.RawGhPythonSourceCode = docNode.RawGhPythonSourceCode?.InsertConnectionString(value);
          return;
        }

        // Rebuilds the storage string from the current Description; an empty value drops both the
        // marker and the old connection string.
        StorageString = string.IsNullOrEmpty(value) ? Description
          : string.Join(Environment.NewLine, new string[]
          {
            Description, Environment.NewLine + ConnectionStringSubstring, value,
          });
      }
    }
    public override bool ReplaceDocumentNode(IDocumentNode newDocumentNode, string nickName, string description, bool newIsExternalised, string filePath = null)
    {
      // No relinking happens for script components; only the canvas cache is cleared.
      GetCanvasDocumentNode().ClearCachedData();
      return true;
    }
    public override bool Disconnect(bool disentangle = true)
    {
      try
      {
        bool isRhino8 = ((GH_Component)Component).IsRhino8();
        if ((DocumentNodeForScriptComponent)DocumentNode == null) { return false; }
        // For CPython3 components in Rhino 7, description will have to be explicitly given, with an info about cPython connection string
        if(ContentFormat != ContentFormat.IronPython || isRhino8) { StorageString = null; }
        return true;
      }
      catch (Exception e)
      {
        logger?.Log("Error in trying to disconnect a script component", e);
        return false;
      }
    }
    #endregion override methods
  }
}
