/*
 * Moves Grasshopper documents in and out of Hops and script components. A document is packed into
 * a Base64 binary string and written into a Hops component's schema, or a Base64 string is
 * unpacked back into a document. UpdateDocument chains the encode and SetHopsSchema steps. For
 * Hops objects with an empty path, it also pushes the document through GH_ReaderWriterForHops. The
 * Add methods place new script, cluster and Hops objects into a host document, use the active
 * canvas for placement, and report failures through an error string rather than by throwing.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DefinitionLibrary.Document;
using DefinitionLibrary.Hierarchy;
using DefinitionLibrary.Shared;
using Rhino;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DefinitionLibrary;

public static partial class Extensions
{
  /// <summary>
  /// Attempt to decode a Base64 string into a GH_Document
  /// WARNING: the caller is responsible for restoring the Document's
  /// HopsParam guids and Document.DocumentID properties if they have been changed
  /// due to 'this' function's deserialisation process
  /// on failure the outputs are null and the function will return false
  /// </summary>
  public static bool DecodeAlgoBase64ToGHDocument(this string base64Algo, out byte[] algoBytes, out GH_Document doc, IFileLogger logger)
  {
    // Both outputs start as null, so a malformed Base64 string, which makes FromBase64String throw
    // before either is assigned, reaches the catch and returns false with both still null.
    doc = null;
    algoBytes = null;
    try
    {
      algoBytes = Convert.FromBase64String(base64Algo);
      // The binary archive is deserialised with document ids and Hops parameter guids left as
      // stored; the original id and messages it reports are discarded.
      doc = algoBytes.DeserialiseToGhDocument(DocumentIdsAction.Unchanged, HopsParamsGuidsAction.Unchanged, logger, out _, out _);
      return doc is not null;
    }
    catch (Exception) { }
    return false;
  }

  /// <summary>
  /// GH_Document to Base64 string
  /// WARNING: the caller is responsible for restoring the Document's
  /// HopsParam guids and Document.DocumentID properties if they have been changed
  /// due to 'this' function's deserialisation process
  /// on failure the outputs are null and the function will return false
  /// </summary>
  public static bool EncodeGHDocumentToAlgoBase64(this GH_Document doc, out string base64Algo, IFileLogger logger)
  {
    base64Algo = null;
    try
    {
      // Passing Unchanged keeps Hops parameter guids as they are; any exception from serialising
      // or encoding lands in the catch and gives false with a null string.
      base64Algo = Convert.ToBase64String(doc.ToByteArray(HopsParamsGuidsAction.Unchanged, logger));
      return true;
    }
    catch (Exception) { }
    return false;
  }

  /// <summary>
  /// Only a GH_Component whose type full name contains "Hops", with a non-empty string, gets past
  /// the guards. Members are reached through dynamic, so a missing member throws and the method
  /// returns false. If HTTPRecord or its Schema is null, nothing is written but the result is still
  /// true.
  /// </summary>
  public static bool SetHopsSchema(this IGH_DocumentObject obj, string algoBase64)
  {
    if (obj is not GH_Component comp) return false;
    if (!obj.GetType().FullName.Contains("Hops")) return false;
    if (string.IsNullOrEmpty(algoBase64)) return false;
    try
    {
      dynamic oo = comp;
      if (oo.HTTPRecord != null && oo.HTTPRecord.Schema != null)
      {
        oo.HTTPRecord.Schema.Algo = algoBase64;
        oo.HTTPRecord.IORequest = null;
      }
      return true;
    }
    catch (Exception) { }
    return false;
  }

  /// <summary>
  /// Runs two stages and collects their failures into one message. First the document is encoded
  /// and written into the Hops schema. Then, for Hops objects whose path is empty, the definition
  /// is replaced through GH_ReaderWriterForHops. Returns true only when neither stage produced an
  /// error.
  /// </summary>
  public static bool UpdateDocument(this IGH_DocumentObject o, GH_Document value, GH_Document hostDoc, out string error, IFileLogger logger)
  {
    if (o is null)
    {
      error = "Tried to update a document in a null Hops object";
      return false;
    }
    error = null;
    if
    (
      !value.EncodeGHDocumentToAlgoBase64(out string algoBase64, logger)
      ||
      !o.SetHopsSchema(algoBase64)
    )
    {
      error = "Unable to encode document into base64 algorithm string";
    }

    // This stage runs even if the first one failed. It applies only when GetHopsPath succeeds with
    // an empty path, and counts as a failure when ChangeInternalDefinition returns false or
    // reports any message.
    if
    (
      o.GetHopsPath(out string path) is true
      &&
      string.IsNullOrEmpty(path) is true
      &&
      (
        GH_ReaderWriterForHops.ChangeInternalDefinition(o, hostDoc, value, out string errMesg, logger) is false
        ||
        string.IsNullOrEmpty(errMesg) is false
      )
    )
    {
      // Messages are joined with ". ": a failed encode plus a reported message X gives "Unable to
      // encode document into base64 algorithm string. X".
      error = string.IsNullOrEmpty(error) ? errMesg : string.Join(". ", new[] { error, errMesg });
    }
    return string.IsNullOrEmpty(error);
  }

  /// <summary>
  /// Matches on the runtime type's full name containing "Hops"; clusters are excluded even if their
  /// type name would match.
  /// </summary>
  public static bool IsHops(this IGH_DocumentObject o) => o is not null and not GH_Cluster && o.GetType().FullName.Contains("Hops");
  /// <summary>
  /// A GH_Component counts as a script component when its type's full name starts with one of three
  /// prefixes, the same prefixes GetContentFormat maps to languages.
  /// </summary>
  public static bool IsScriptingComponent(this IGH_DocumentObject o) => o is not null and GH_Component && o.GetType().FullName is string componentFullName && (componentFullName.StartsWith("RhinoCodePluginGH") || componentFullName.StartsWith("ScriptComponents") || componentFullName.StartsWith("GhPython"));

  /// <summary>
  /// Reads a UTF-8 JSON string into an IoRequest with DataContractJsonSerializer; malformed JSON,
  /// or any other failure, yields null instead of an exception.
  /// </summary>
  internal static IoRequest DeserialiseIoRequestFromJson(this string json)
  {
    try
    {
      var ser = new DataContractJsonSerializer(typeof(IoRequest));
      using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
      return ser.ReadObject(stream) as IoRequest;
    }
    catch { }
    return null;
  }

  public static bool AddScriptComponent(this GH_Document doc, ContentFormat cf, string sourceCode, string scriptNickName, string scriptDescription, string scriptConnectionString, out Guid? instanceGuid, out string error, IFileLogger logger)
  {
    instanceGuid = null;
    error = null;

    int major = RhinoApp.Version.Major;

    // The flag picks between two creation routines called with the same arguments. Either way the
    // component goes at (0, 0) and the instance guid reported by the routine is discarded, so
    // instanceGuid and error keep their null values.
    if (Helper.NewRhinoCodePluginFunctionality)
    {
      ScriptComponentUtilities.CreateOrUpdateScriptComponent_Updated
      (
        doc: doc,
        publishedSourceCode: sourceCode,
        scriptDescription: scriptDescription,
        connString: scriptConnectionString,
        logger: logger,
        newInstanceGuid: out _,
        cf: cf,
        nickName: scriptNickName,
        x: 0, y: 0
      );
    }
    else
    {
      ScriptComponentUtilities.CreateOrUpdateScriptComponent
      (
        doc: doc,
        publishedSourceCode: sourceCode,
        scriptDescription: scriptDescription,
        connString: scriptConnectionString,
        logger: logger,
        newInstanceGuid: out _,
        cf: cf,
        nickName: scriptNickName, x: 0, y: 0
      );
    }
    return true;
  }

  /// <summary>
  /// Wraps clusterDocument in a new GH_Cluster, adds it to hostDoc and returns its instance guid.
  /// An active canvas is required, and any exception becomes false with the exception's message.
  /// </summary>
  public static bool AddCluster(this GH_Document hostDoc, GH_Document clusterDocument, string clusterName, string clusterNickName, string clusterDescription, out Guid? instanceId, out string error, IFileLogger logger)
  {
    instanceId = null;
    error = null;
    try
    {
      GH_Canvas canvas = Instances.ActiveCanvas;
      if (canvas is null)
      {
        error = "Canvas is not available.";
        return false;
      }
      System.Drawing.RectangleF pivotRegion = canvas.Viewport.VisibleRegion;
      _ = pivotRegion.Left;
      _ = pivotRegion.Width / 2f;
      _ = pivotRegion.Top;
      _ = pivotRegion.Height / 2f;
      // The revision list is copied before CreateFromDocument and written back after the cluster
      // is added, so clusterDocument ends with the revisions it had on entry.
      var clusterRevisions = clusterDocument.Properties?.Revisions.ToList();
      var clusterDef = new GH_Cluster();
      clusterDef.CreateFromDocument(clusterDocument);
      // The free-spot search runs on the active canvas's document, not on hostDoc.
      Helper.ApplyFreeSpotRepositioning(Instances.ActiveCanvas.Document, new IGH_DocumentObject[] { clusterDef });
      // Name, nickname and description replace the cluster's values only when non-empty and
      // different from the CanvasContext defaults, so passing a default keeps what
      // CreateFromDocument set.
      if (!string.IsNullOrEmpty(clusterNickName) && clusterNickName.Eq(CanvasContext.DefaultClusterName) is false)
      {
        clusterDef.NickName = clusterNickName;
      }
      if (!string.IsNullOrEmpty(clusterName) && clusterName.Eq(CanvasContext.DefaultClusterName) is false)
      {
        clusterDef.Name = clusterName;
      }
      if (!string.IsNullOrEmpty(clusterDescription) && clusterDescription.Eq(CanvasContext.DefaultDocumentDescription) is false)
      {
        clusterDef.Description = clusterDescription;
      }
      // Structure-level GUID correction: if this structure already exists in the project,
      // align the document's root GUID to the existing record so we don't mint a new record.
      Hierarchy.Hierarchy mainDocHierarchy = new(hostDoc, logger);
      DocumentNode candidateStructure = new DocumentNode(clusterDocument, logger);
      List<IContainerNode> allExternalizedNamedStructures = mainDocHierarchy.RootDocumentNode.DescendantContainerNodes?
        .Where(c => c is ClusterContainerNode && !c.IsExternalised).ToList();
      // Non-externalised cluster containers already in hostDoc are compared with the candidate by
      // a Git-style SHA-1 of their document content. On a match, the new cluster takes the
      // matching DocumentId. Without a match, a DocumentId already used by any of them is replaced
      // with a fresh Guid. Example: content equal to container A gives A's id, while different
      // content with B's id gives a new id.
      if (allExternalizedNamedStructures is not null && allExternalizedNamedStructures.Any() is true)
      {
        // Structure-level GUID alignment
        var sha = candidateStructure.DocContentCopyForSha1?.CalculateGitSha1();
        IContainerNode match = allExternalizedNamedStructures.FirstOrDefault(c => c.DocumentNode.DocContentCopyForSha1?.CalculateGitSha1() == sha);
        if (match is null)
        {
          if (allExternalizedNamedStructures.Any(c => c.DocumentNode.DocumentId == clusterDef.DocumentId))
          {
            clusterDef.DocumentId = Guid.NewGuid();
          }
        }
        else if (match is not null)
        {
          if (match.DocumentNode.DocumentId is not null)
          {
            clusterDef.DocumentId = match.DocumentNode.DocumentId.Value;
          }
        }
      }
      hostDoc.AddObject(clusterDef, false, int.MaxValue);
      clusterDocument.Properties.Revisions?.Clear();
      clusterDocument.Properties.Revisions.AddRange(clusterRevisions);
      instanceId = clusterDef.InstanceGuid;
      return true;
    }
    catch (Exception ex)
    {
      error = ex.Message;
      return false;
    }
  }

  /// <summary>
  /// Creates a Hops component by reflection: it looks through the loaded assemblies for one named
  /// "Hops", takes its HopsComponent type, points the instance at path and adds it to hostDoc.
  /// </summary>
  public static bool AddHops(this GH_Document hostDoc, string path, string nickName, out Guid? instanceId, out string error)
  {
    instanceId = null;
    error = null;
    try
    {
      GH_Canvas canvas = Instances.ActiveCanvas;
      if (canvas is null)
      {
        error = "Canvas is not available.";
        return false;
      }
      var pivotRegion = canvas.Viewport.VisibleRegion;
      // Viewport centre in canvas coordinates: a visible region at (100, 50) sized 400 by 200
      // gives a pivot of (300, 150).
      var pivotX = pivotRegion.Left + pivotRegion.Width / 2f;
      var pivotY = pivotRegion.Top + pivotRegion.Height / 2f;
      var asm = AppDomain.CurrentDomain?.GetAssemblies()?.FirstOrDefault(asm => asm.GetName().Name.Eq("Hops"));
      var hopsCompType = asm?.GetTypes()?.FirstOrDefault(t => t.Name.Eq("HopsComponent"));
      if (hopsCompType is null)
      {
        error = "Could not find Hops component type.";
        return false;
      }
      if (Activator.CreateInstance(hopsCompType) is not IGH_Component comp)
      {
        error = "Could not create instance of Hops component.";
        return false;
      }
      dynamic oo = comp;
      // Set through dynamic because the type is known only at run time; a missing member throws
      // and is reported as the error.
      oo.RemoteDefinitionLocation = path;
      Helper.ApplyFreeSpotRepositioning(Instances.ActiveCanvas.Document, new IGH_DocumentObject[] { comp });
      if (hostDoc.AddObject(comp, false, int.MaxValue))
      {
        // After adding, the pivot moves to the viewport centre, overriding the free-spot position,
        // and layout is expired and rerun so the attribute bounds follow the new pivot.
        comp.Attributes.Pivot = new System.Drawing.PointF(pivotX, pivotY);
        comp.Attributes.ExpireLayout();
        comp.Attributes.PerformLayout();
        if (!string.IsNullOrEmpty(nickName) && nickName.Eq(CanvasContext.DefaultHopsNickName) is false)
        {
          comp.NickName = nickName;
        }
      }
      // instanceId is reported even when AddObject returns false.
      instanceId = comp.InstanceGuid;
      return true;
    }
    catch (Exception ex)
    {
      error = ex.Message;
      return false;
    }
  }
}
