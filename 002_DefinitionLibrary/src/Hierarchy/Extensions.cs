/*
 * Extension methods for Grasshopper documents and their objects, used to build canonical content
 * for hashing, to clone objects into new documents and to carry instance GUIDs from one set of
 * objects to another. Hashing round-trips a document through bytes, resets view targets and zoom
 * across the cluster tree, then serialises again with Hops parameter GUIDs nullified before taking
 * a Git-style SHA-1. The XML path instead renumbers GUIDs and zeroes positions, so identical
 * content yields identical bytes. Cloning goes through GH_Archive serialisation on the UI thread
 * under Helper.archiveLock, then rebuilds cluster and Hops content, layout, wiring and group
 * membership. Several helpers walk nested cluster documents depth first, from a document into each
 * GH_Cluster's inner document.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;


using DefinitionLibrary;
using DefinitionLibrary.Document;
using GH_IO;
using GH_IO.Serialization;
using Rhino.NodeInCode;
using System.Linq.Expressions;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Hierarchy;

/// <summary>
/// Static holder for extension methods, so callers use them as instance methods on documents,
/// objects, groups, rectangles and lists; it also nests the DocumentState snapshot type.
/// </summary>
public static class Extensions
{
    // Extension method to compare two byte arrays
    public static bool Eq(this byte[] hash1, byte[] hash2)
    {
        // Compares content through span SequenceEqual, so lengths must match as well as bytes. A
        // null array becomes an empty span on either side, so two nulls, or a null and an empty
        // array, compare equal.
        return hash1.AsSpan().SequenceEqual(hash2);
    }

  /// <summary>
  /// Hashes a copy so the view changes below land on the copy rather than on doc. The document is
  /// written to bytes and read back with its original document IDs. Every document in the copy's
  /// cluster tree then gets view target (0, 0) and zoom 1, and the copy is serialised again for
  /// hashing. Returns null when the first serialisation, the deserialisation or the second
  /// serialisation fails.
  /// </summary>
  public static string? CalculateTreeSha1(this GH_Document doc, IFileLogger logger)
  {
    // Create a deep copy of the original document
    var originalBytes = doc.ToByteArray(DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged, logger);
        // The out values for a changed document ID and for external-document placeholders are not
        // read in this method.
        var gh_documentCopy = originalBytes is null ? null : originalBytes.DeserialiseToGhDocument(DefinitionLibrary.Extensions.DocumentIdsAction.UseOriginal, DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged, logger, out var changedOriginalDocumentId, out var otherExternalDocsPlaceholders);
        if (gh_documentCopy != null)
    {
        // A fixed origin and zoom 1 are written into the copy and into every nested cluster
        // document, so view state stored in document properties is the same on every call.
        var canonicalViewTargetLocation = new System.Drawing.Point(0, 0);
        var ghDocs = gh_documentCopy.RecordAndUpdateDocumentStates(canonicalViewTargetLocation, 1f);

        if (gh_documentCopy == null)
        {
            return null;
        }

          // The hashed bytes use HopsParamsGuidsAction.Nullify, while the copy was made with
          // Unchanged, so only this final serialisation applies the Nullify action.
          var remainingBytes = gh_documentCopy.ToByteArray(DefinitionLibrary.Extensions.HopsParamsGuidsAction.Nullify, logger);

        if (remainingBytes == null)
        {
            return null;
        }

        // CalculateGitSha1 runs over exactly these bytes, and its string is the method's result.
        return remainingBytes.CalculateGitSha1();
    }

    return null;
  }

  /// <summary>
  /// True only for text of the form name/N: exactly one slash, a non-empty part before it, and an
  /// integer greater than zero after it. For example 'lib/3' is true, while 'lib/0', '/3', 'a/b/3'
  /// and 'lib/x' are false, as are null and empty strings.
  /// </summary>
  public static bool IsPlaceHolder(this string str)
  {
    if (string.IsNullOrEmpty(str) == true)
    {
      return false;
    }

    string[] splitString = str.Split('/');

    // Sanity check
    if (splitString.Length != 2
      || string.IsNullOrEmpty(splitString.First()) == true
      || int.TryParse(splitString.Last(), out int out1) == false
      || out1 <= 0)
    {
      return false;
    }

    return true;
  }

  // Determine if this document is the main document in the canvas.
  public static bool IsCanvasDocument(this GH_Document Document)
  {
    // Reference comparison with the active canvas document. The result is false when either side
    // is null, including when no canvas is active.
    if (Document != null)
    {
      if (Grasshopper.Instances.ActiveCanvas?.Document != null)
      {
        return Document == Grasshopper.Instances.ActiveCanvas.Document;
      }
    }

    return false;
  }
  public static bool Clusterable(this GH_Document Document)
  {
    // True when at least one object is a GH_ClusterHook. A null document or a null object list
    // gives false.
    if (Document != null && Document.Objects != null)
    {
      return Document.Objects.Any(o => o is Grasshopper.Kernel.Special.GH_ClusterHook);
    }
    return false;
  }

  /// <summary>
  /// A document qualifies when it has a group whose nickname starts with RH_OUT and which holds
  /// exactly one object that resolves to a parameter. It also qualifies when any object's type full
  /// name ends with ContextPrintComponent or ContextBakeComponent. A null or empty object list
  /// gives false.
  /// </summary>
  public static bool Hopable(this GH_Document Document)
  {
    var docObjs = Document?.Objects;
    if (docObjs == null || docObjs.Count == 0)
    {
      return false;
    }

    var withClusters = docObjs.Where(o =>
    {
      if (o is GH_Group g
        && string.IsNullOrEmpty(g.NickName) == false
        && g.NickName.StartsWith("RH_OUT")
        && g.ObjectIDs?.Count == 1)
      {
        var guid = g.ObjectIDs.First();
        var obj = Document.FindObject(guid, true);
        return obj is IGH_Param;
      }
      return false;
    });

    var onlyContextComponents = docObjs.Where(o =>
    {
      // Matched by the suffix of the type name rather than by a type reference, so a type from any
      // assembly whose name ends this way counts.
      if (o is GH_DocumentObject d
        && (d.GetType().FullName.EndsWith("ContextPrintComponent") || d.GetType().FullName.EndsWith("ContextBakeComponent")))
      {
        return true;
      }
      return false;
    });

    // Must have either an output group holding a single parameter, or context components
    return withClusters?.Any() == true || onlyContextComponents?.Any() == true;
  }

  /// <summary>
  /// Clusters yield their inner document. Hops components yield the document Helper extracts, with
  /// external loading allowed and otherExternalOpenDocs passed along. Any other object, or a failed
  /// extraction, yields null.
  /// </summary>
  public static GH_Document? GetDocument(this IGH_DocumentObject obj, IFileLogger logger, IEnumerable<GH_Document>? otherExternalOpenDocs = null)
  {
    GH_Document? doc = null;

    if (obj is GH_Cluster cluster)
    {
      doc = cluster.Document(null);
    }
    else if (obj.IsHops())
    {
      if (Helper.ExtractUnderlyingDocumentFromHops(obj, out GH_Document? foundDoc, logger: logger, loadExternal: true, otherExternalOpenDocs: otherExternalOpenDocs) == true)
      {
        doc = foundDoc;
      }
    }

    return doc;
  }
  /// <summary>
  /// Writes a view target and zoom into the root and into every cluster document beneath it, depth
  /// first. When newViewTargetArg is null, each document uses the pivot of its own first object,
  /// truncated to int, or 100 for a missing value; for example a first pivot of (250.7, 40.2) gives
  /// (250, 40). newZoomFactor is applied only to cluster documents, and it must be non-null
  /// whenever a cluster with a document exists, because .Value is read.
  /// </summary>
  public static void UpdateNestedViewTargetsAndZoomFactors(this GH_Document rootDoc, System.Drawing.Point? newViewTargetArg = default, float? newZoomFactor = 1)
  {
    void TraverseAndUpdate(GH_Document currentDoc)
    {
      foreach (var obj in currentDoc.Objects)
      {
        if (obj is GH_Cluster cluster)
        {
          var clusterDoc = cluster.Document(null);

          if (clusterDoc != null)
          {
            // Each cluster document takes its fallback target from its own first object, not from
            // the root's.
            var newViewTarget = newViewTargetArg ?? new System.Drawing.Point((int)(clusterDoc.Objects?.FirstOrDefault()?.Attributes?.Pivot.X ?? 100), (int)(clusterDoc.Objects?.FirstOrDefault()?.Attributes?.Pivot.Y ?? 100));

            clusterDoc.Properties.ViewTarget = newViewTarget;
            clusterDoc.Properties.ZoomFactor = newZoomFactor.Value;

            // Recursively process all nested clusters
            TraverseAndUpdate(clusterDoc);
          }
        }
      }
    }

    // Process the root document first and set its ViewTarget
    var newRootViewTarget = newViewTargetArg ?? new System.Drawing.Point((int)(rootDoc.Objects?.FirstOrDefault()?.Attributes?.Pivot.X ?? 100), (int)(rootDoc.Objects?.FirstOrDefault()?.Attributes?.Pivot.Y ?? 100));
    // The root gets only the view target; its zoom factor is left as it was.
    rootDoc.Properties.ViewTarget = newRootViewTarget;

    // Start traversing all nested documents
    TraverseAndUpdate(rootDoc);
  }

  // Method to record the current states and update ViewTarget and ZoomFactor
  public static Dictionary<Guid, DocumentState> RecordAndUpdateDocumentStates(this GH_Document rootDoc,
      System.Drawing.Point newViewTarget, float newZoomFactor)
  {
    // Keyed by DocumentID. If the same ID is reached twice, the later entry replaces the earlier
    // one and holds values recorded after the first update.
    var states = new Dictionary<Guid, DocumentState>();

    // Recursive method to traverse and record states of all documents
    void TraverseAndRecord(GH_Document currentDoc)
    {
      foreach (var obj in currentDoc.Objects)
      {
        if (obj is GH_Cluster cluster)
        {
          var clusterDoc = cluster.Document(null);
          if (clusterDoc != null)
          {
            // Record the current state
            states[clusterDoc.DocumentID] = new DocumentState(
                clusterDoc.IsModified,
                clusterDoc.Properties.ViewTarget,
                clusterDoc.Properties.ZoomFactor
            );

            // Update ViewTarget and ZoomFactor
            clusterDoc.Properties.ViewTarget = newViewTarget;
            clusterDoc.Properties.ZoomFactor = newZoomFactor;

            // Recursively process all nested clusters
            TraverseAndRecord(clusterDoc);
          }
        }
      }
    }

    // Record the root document state and update it
    states[rootDoc.DocumentID] = new DocumentState(
        rootDoc.IsModified,
        rootDoc.Properties.ViewTarget,
        rootDoc.Properties.ZoomFactor
    );

    // Update root document's ViewTarget and ZoomFactor
    rootDoc.Properties.ViewTarget = newViewTarget;
    rootDoc.Properties.ZoomFactor = newZoomFactor;

    // Traverse all nested clusters
    TraverseAndRecord(rootDoc);

    return states;
  }

  // Method to internalize references for all clusters recursively
  public static void InternaliseClustersRecursively(this GH_Document doc)
  {
    // Each cluster is dereferenced first, and only then is its inner document fetched and walked.
    // The nested clusters visited are therefore those of the document after the dereference.
    foreach (var obj in doc.Objects)
    {
      var cluster = obj as GH_Cluster;
      if (cluster != null)
      {
        Internalise(cluster);

        var clusterDoc = cluster.Document(null);
        if (clusterDoc != null)
        {
          // Recursive call for nested clusters
          InternaliseClustersRecursively(clusterDoc);
        }
      }
    }
  }

  /// <summary>
  /// Calls GH_Cluster's non-public MenuDereferenceClicked handler by reflection, with the cluster
  /// as sender and a new EventArgs, the same arguments an event handler receives. If no such
  /// instance method is found on the runtime type, methodInfo is null and the Invoke line throws.
  /// </summary>
  public static void Internalise(this GH_Cluster cluster)
  {
    Type ghClusterType = cluster.GetType();

    // Get the private method info
    MethodInfo? methodInfo = ghClusterType.GetMethod("MenuDereferenceClicked", BindingFlags.Instance | BindingFlags.NonPublic);

    // Invoke the private method
    // The first parameter 'this' is the instance on which to call the method
    // The second parameter is an array of objects to be passed as parameters (in this case, 'this' and an empty EventArgs)
    methodInfo!.Invoke(cluster, new object[] { cluster, new EventArgs() });
  }

  /// <summary>
  /// Returns every cluster inner document that has zero objects, each paired with the chain of
  /// cluster nicknames from the root; for example, empty cluster B inside cluster A gives [A, B].
  /// Empty clusters end their branch, and only non-empty ones are searched further.
  /// </summary>
  public static List<Tuple<GH_Document, List<string>>> FindEmptyClusterDocuments(this GH_Document rootDocument)
  {
    var emptyClusters = new List<Tuple<GH_Document, List<string>>>();
    // Recursive method to traverse through documents
    void TraverseDocument(GH_Document doc, List<string> path)
    {
      foreach (var obj in doc.Objects)
      {
        if (obj is GH_Cluster cluster)
        {
          var clusterDoc = cluster.Document(null);

          if (clusterDoc != null)
          {
            // A new list per cluster keeps sibling branches from sharing path entries.
            var newPath = new List<string>(path) { cluster.NickName };

            if (clusterDoc.Objects.Count == 0)
            {
              // Found an empty cluster, add to the list
              emptyClusters.Add(new Tuple<GH_Document, List<string>>(clusterDoc, newPath));
            }
            else
            {
              TraverseDocument(clusterDoc, newPath);
            }
          }
        }
      }
    }

    // Start the recursive traversal
    TraverseDocument(rootDocument, new List<string>());

    return emptyClusters;
  }

  public static List<GH_Cluster> FindAllClusters(this GH_Document rootDocument)
  {
    // Pre-order: a cluster is added before the clusters inside it, and a cluster whose
    // Document(null) is null is still listed but not descended into.
    var allClusters = new List<GH_Cluster>();

    // Recursive method to traverse through documents
    void TraverseDocument(GH_Document doc)
    {
      foreach (var obj in doc.Objects)
      {
        if (obj is GH_Cluster cluster)
        {
          allClusters.Add(cluster);

          var clusterDoc = cluster.Document(null);
          if (clusterDoc != null)
          {
            TraverseDocument(clusterDoc);
          }
        }
      }
    }

    // Start the recursive traversal
    TraverseDocument(rootDocument);

    return allClusters;
  }


  /// <summary>
  /// Stores the revision as a GH_Revision whose Description is the encoded JSON with Date cleared
  /// and whose DateTag holds the real date. A non-default date also becomes the document's own
  /// DateTag, and the revision list is then passed through ClearAndOrderRevisions. Every exception
  /// is caught and dropped, so the caller gets no signal and the document may be left partly
  /// updated.
  /// </summary>
  public static void ApplyRevision(this GH_Document document, Shared.Revision revision)
  {
    // First we extract the the JSON in preparation to save it in the Description element
    // of the revision, getting rid of the timestamp in the copy  
    try
    {
      var timeStamp = revision.Date;

      // Clearing Date before encoding keeps the timestamp out of the JSON, so two revisions that
      // differ only in time encode the same text. The next line puts the caller's date back.
      revision.Date = default;

      string jsonString = revision.ToEncodedJsonString();

      revision.Date = timeStamp;

      // An empty encoding adds no revision and leaves the document's DateTag as it was.
      if (string.IsNullOrEmpty(jsonString) == false)
      {
        var newGHrevision = new GH_Revision()
        {
          Description = jsonString,
          DateTag = timeStamp          // DateTag takes the timestamp out of Description
        };

        // Apply revision to document
        document.Properties.Revisions.Add(newGHrevision);

        if (timeStamp != default)
        {
          document.Properties.DateTag = timeStamp;
        }
        document.ClearAndOrderRevisions();
      }
    }
    catch (Exception)
    {
    }
  }

  /// <summary>
  /// Changes the given document in place before serialising it. Clusters are internalised and Hops
  /// paths set through Hierarchy, document IDs are assigned from originalDocumentId, the project
  /// file name is dropped, view targets and zoom are reset and revisions are cleaned up. Hops
  /// parameter GUIDs are nullified in the returned bytes. None of these changes is undone, so the
  /// argument must be a document the caller can discard.
  /// </summary>
  public static byte[]? ToContentForGitSha1(this GH_Document copy, Guid? originalDocumentId, IFileLogger? Logger)
  {
    var hierarchy = new Hierarchy(copy, Logger);
        
        hierarchy.TraverseAndInternalise();
        hierarchy.TraverseAndSetSlugVersionHopsPaths();
        
    copy.AssignTopAndClusterDocumentIds(DefinitionLibrary.Extensions.DocumentIdsAction.UseOriginal, originalDocumentId, Logger);

    copy.Properties.ProjectFileName = null;

    // No target is given, so each document's view target comes from its first object's pivot
    // rather than from the origin used by CalculateTreeSha1.
    UpdateNestedViewTargetsAndZoomFactors(copy, newZoomFactor: 1);

    copy.ClearAndOrderRevisions();

    return copy.ToByteArray(DefinitionLibrary.Extensions.HopsParamsGuidsAction.Nullify, Logger);
  }


  /// <summary>
  /// Archives the objects under keys OBJ_0, OBJ_1, and so on, on the UI thread while holding
  /// Helper.archiveLock. The archive is serialised to XML, canonicalised and returned as UTF-8
  /// bytes. An archive error is logged and gives null.
  /// </summary>
  public static byte[]? GetGhGroupBytes(this List<IGH_DocumentObject> objs, IFileLogger? logger)
  {
      var attributesMap = new Dictionary<Guid, GH_ISerializable>();
      var canonicalXmlAttributes = Helper.RunOnUiThread(() => {
          lock (Helper.archiveLock)
                {
                    try
                    {
                        var archive = new GH_Archive();
                        // Keys follow list order, so the same objects in a different order produce
                        // different bytes.
                        for (int i = 0; i < objs.Count; i++)
                        {
                            archive.AppendObject(objs[i], "OBJ_" + i);
                        }
                        return archive.Serialize_Xml();
                    }
                    catch (Exception e)
                    {
                        logger?.Log("GetGhGroupBytes error", e);
                        return null;
                    }
                }
            });

      if (canonicalXmlAttributes == null)
      {
          return null;
      }

      return Encoding.UTF8.GetBytes(canonicalXmlAttributes.CanonicalizeArchiveXml());
  }


  /// <summary>
  /// Rewrites GH_Archive XML so that content, not identity or placement, decides the text. Internal
  /// GUIDs are renumbered in order of first appearance, and Source links to GUIDs not defined in
  /// the archive are removed, with counts and indices redone. X and Y under Bounds and Pivot are
  /// set to 0. The output has no formatting whitespace, and XDocument.Parse throws on malformed
  /// input.
  /// </summary>
  public static string CanonicalizeArchiveXml(this string xmlContent)
  {
      var cleanedXmlContent = xmlContent;

      XDocument doc = XDocument.Parse(cleanedXmlContent);
        
        // Case-insensitive item names whose values are GUIDs defined inside the archive itself.
        HashSet<string> internalGuidNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "InstanceGuid",
            "InputId",
            "OutputId",
            "ID"
        };

        // Collected in document order across items of any type_name, trimmed and made distinct, so
        // the first GUID seen gets counter 0.
        var distinctInternalGuids = doc.Descendants("item")
            .Where(x => {
                string name = (string)x.Attribute("name") ?? "";
                return internalGuidNames.Contains(name);
            })
            .Select(x => x.Value.Trim())
            .Distinct()
            .ToList();

        Dictionary<string, string> internalGuidMap = new Dictionary<string, string>();
        int counter = 0;
        foreach (string oldGuid in distinctInternalGuids)
        {
            // Each distinct old GUID maps to the GUID ToGuid gives for its position; for example,
            // the third distinct GUID found is mapped from counter 2.
            string newGuid = counter.ToGuid().ToString();
            internalGuidMap[oldGuid] = newGuid;
            counter++;
        }

        // Replace Internal GUIDs and recurring GUID References
        foreach (XElement element in doc.Descendants("item").Where(x => string.Equals((string?)x.Attribute("type_name"), "gh_guid", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            string name = (string)element.Attribute("name") ?? "";
            string value = element.Value.Trim();

            // Only gh_guid items get here. Values found in the map are rewritten. A Source whose
            // GUID is not defined in the archive is deleted, while other unmatched names keep
            // their value.
            if (internalGuidNames.Contains(name) ||
                name.Equals("Source", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("InputId", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("OutputId", StringComparison.OrdinalIgnoreCase))
            {
                if (internalGuidMap.ContainsKey(value))
                    element.Value = internalGuidMap[value];
                else if (name.Equals("Source", StringComparison.OrdinalIgnoreCase))
                    element.Remove();
            }
        }

        // Runs after the removals above, so each SourceCount is recomputed from the Source items
        // left under its parent; for example, three sources with one external link give 2.
        foreach (XElement element in doc.Descendants("item").Where(x => string.Equals((string)x.Attribute("name"), "SourceCount", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            XElement? parent = element.Parent;
            if (parent != null)
            {
                var count = parent.Elements("item").Where(x => string.Equals((string)x.Attribute("name"), "Source", StringComparison.OrdinalIgnoreCase)).ToList().Count;
                element.Value = count.ToString();
            }
        }

        // Reindex Source Group Items
        foreach (XElement element in doc.Descendants().Where(e => e.Elements("item").Any(i => string.Equals((string)i.Attribute("name"), "Source", StringComparison.OrdinalIgnoreCase))))
        {
            // Remaining Source items are renumbered 0 to n-1 in their old index order, which
            // closes gaps left by removed ones, and items without an index sort last. For example,
            // indices 0, 2 and 3 become 0, 1 and 2.
            var sourceItems = element.Elements("item")
                .Where(x => string.Equals((string)x.Attribute("name"), "Source", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => (int?)x.Attribute("index") ?? int.MaxValue)
                .ToList();

            int newIndex = 0;
            foreach (XElement sourceItem in sourceItems)
            {
                sourceItem.SetAttributeValue("index", newIndex);
                newIndex++;
            }
        }

        // Zero and negative zero Geometry
        foreach (XElement element in doc.Descendants("item").Where(x =>
        {
            string name = (string)x.Attribute("name") ?? "";
            return name.Equals("Bounds", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Pivot", StringComparison.OrdinalIgnoreCase);
        }))
        {
            // Only direct children named X or Y of Bounds or Pivot items are set to 0, so moving
            // objects on the canvas does not change the output; any other children keep their
            // values.
            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName.Equals("X", StringComparison.OrdinalIgnoreCase) ||
                    child.Name.LocalName.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    child.Value = "0";
                }
            }
        }

        // Return formatted string
        return doc.ToString(SaveOptions.DisableFormatting);
    }


  // Creates fresh instances of the given objects and restores their serialised state, layout, cluster documents and Hops content.
  // Placeholder components and parameters are skipped and reported through foundAtLeastOnePlaceholderArg.
  public static bool CloneGhObjects(
    this IEnumerable<IGH_DocumentObject> objs,
    IFileLogger? logger,
    out List<IGH_DocumentObject>? origActuallyCopiedArg,
    out List<IGH_DocumentObject>? copiesArg,
    out bool foundAtLeastOnePlaceholderArg
)
  {
    // The lists stay index-aligned: copies[i] is the fresh object for origActuallyCopied[i], and
    // the archive key for that pair is i as a string, which the extraction loop relies on.
    var copies = new List<IGH_DocumentObject>();
    var copiesById = new Dictionary<Guid, IGH_DocumentObject>();
    var origActuallyCopied = new List<IGH_DocumentObject>();
    var origById = new Dictionary<Guid, IGH_DocumentObject>();

    bool foundAtLeastOnePlaceholder = false;
    int counter = 0;
    var pivotsById = new Dictionary<int, PointF>();

    // All archive work runs on the UI thread under Helper.archiveLock, the same lock
    // GetGhGroupBytes and CloneGhObject take.
    var wasCloningCompletedSuccessfully = Helper.RunOnUiThread(() => {
      lock (Helper.archiveLock)
      {
        var archive = new GH_Archive();
        var clusters = new List<IGH_DocumentObject>();
        var groups = new List<GH_Group>();
        var remapped = new Dictionary<Guid, Guid>();
        bool archiveHasGeometryObjects = false;

          foreach (var origObj in objs)
          {
            IGH_DocumentObject? copy = null;
            string? objTypeName = null;

            if (origObj is GH_Cluster)
            {
              // A cluster copy starts empty with only its nickname and description. Its content is
              // built later from the original's document or file path.
              copy = new GH_Cluster();
              objTypeName = nameof(GH_Cluster);
              copy.NickName = origObj.NickName;
              copy.Description = origObj.Description;
            }
            else
            {
              Type? type = null;
              try
              {
                type = origObj.GetType();
                objTypeName = type.Name;

                // Dev path and prod path for placeholders
                if (type.Name.EndsWith("GH_PlaceholderComponent")
                      || type.Name.EndsWith("GH_PlaceholderParameter"))
                {
                  // Placeholders get no copy, so they are left out of both lists, and the caller
                  // learns of them only through the flag.
                  foundAtLeastOnePlaceholder = true;
                }
                else
                {
                  // Activator needs a public parameterless constructor. A type without one throws
                  // here, is logged and is skipped.
                  copy = (IGH_DocumentObject)Activator.CreateInstance(type);
                }
              }
              catch (Exception e)
              {
                logger?.Log("Unable to create instance", e, "TypeName", objTypeName ?? "null");
              }
            }

            // Note: we create a new copy here because it may well be different to the origObj
            if (copy != null)  // copy of origObj
            {
              try
              {
                // Keys are 0, 1, 2 and so on in the order copies are made; placeholders and failed
                // instantiations take no key.
                archive.AppendObject(origObj, counter.ToString());
                archiveHasGeometryObjects = true;

                if (copy is GH_Group g)
                {
                  groups.Add(g);
                }
                else
                {
                  clusters.Add(copy);
                }

                origActuallyCopied.Add(origObj);
                // A repeated original InstanceGuid throws here after origActuallyCopied has
                // already grown, leaving it longer than copies, so the final count check reports
                // failure.
                origById.Add(origObj.InstanceGuid, origObj);

                copies.Add(copy);
                copiesById.Add(copy.InstanceGuid, copy);

                remapped.Add(origObj.InstanceGuid, copy.InstanceGuid);
              }
              catch (Exception e)
              {
                logger?.Log("Error in append object or adding to lists or dictionaries", e, objTypeName ?? "null");
              }
              counter++;
            }
          }

          try
          {
            GH_Archive _archive = null;
            if (archiveHasGeometryObjects)
            {
              // The archive is written to binary and read into a second archive, so extraction
              // reads from a byte copy of the originals' serialised state.
              var blah = archive.Serialize_Binary();
              byte[] bytes = blah.ToArray();

              _archive = new GH_Archive();
              _archive.Deserialize_Binary(bytes);
            }

            List<IGH_DocumentObject> extraCopies = new();
            for (int index = 0; index < copies.Count; index++)
            {
              // Clusters are appended too but never extracted; their state comes from the document
              // or file path below.
              if (origActuallyCopied[index] is not GH_Cluster && archiveHasGeometryObjects)
              {
                _archive.ExtractObject(copies[index], index.ToString());
              }

              if (copies[index].Attributes == null)
              {
                copies[index].CreateAttributes();
              }


              // Position and size are copied from the original's attributes after extraction, so
              // each copy sits where its original does.
              copies[index].Attributes.Pivot = new System.Drawing.PointF(origActuallyCopied[index].Attributes.Pivot.X, origActuallyCopied[index].Attributes.Pivot.Y);
              copies[index].Attributes.Bounds = new System.Drawing.RectangleF(origActuallyCopied[index].Attributes.Bounds.X, origActuallyCopied[index].Attributes.Bounds.Y, origActuallyCopied[index].Attributes.Bounds.Width, origActuallyCopied[index].Attributes.Bounds.Height);

              if (copies[index] is GH_Cluster cluster)
              {
                var origDoc = ((GH_Cluster)origActuallyCopied[index]).Document(null);
                // A cluster without a file path is rebuilt from a byte round trip of its inner
                // document, so the copy gets its own document object. A cluster with a path is
                // reloaded from that file.
                if (string.IsNullOrEmpty(((GH_Cluster)origActuallyCopied[index]).FilePath))
                {
                  // create from a doc
                  var docBytes = origDoc.ToByteArray(DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged, logger);
                  var createdFromDoc = docBytes?.DeserialiseToGhDocument(DefinitionLibrary.Extensions.DocumentIdsAction.UseOriginal, DefinitionLibrary.Extensions.HopsParamsGuidsAction.Nullify, logger, out var _, out var _);
                  cluster.CreateFromDocument(createdFromDoc);
                }
                else
                {
                  // create from a filepath
                  cluster.CreateFromFilePath(((GH_Cluster)origActuallyCopied[index]).FilePath);
                }
              }
              else if (copies[index].IsHops() && origActuallyCopied[index].IsEmptyHops() == false)
              {
                // case 1 - an external hops path
                if (copies[index].GetHopsPath(out var hopsPath) == true && string.IsNullOrEmpty(hopsPath) == false)
                {
                  copies[index].SetHopsPath(hopsPath);
                }
                else
                {
                  // case 2 - copy the internalised document
                  if (Helper.ExtractUnderlyingDocumentFromHops(origActuallyCopied[index], out GH_Document? internalisedDoc, logger: logger) == true && internalisedDoc != null)
                  {
                    var internalLibBytes = internalisedDoc.ToByteArray(DefinitionLibrary.Extensions.HopsParamsGuidsAction.Unchanged, logger);
                    var internalisedDocCopy = internalLibBytes?.DeserialiseToGhDocument(DefinitionLibrary.Extensions.DocumentIdsAction.UseOriginal, DefinitionLibrary.Extensions.HopsParamsGuidsAction.Nullify, logger, out var _, out var _);
                    if (copies[index].UpdateDocument(internalisedDocCopy, null, out string? err, logger) == false)
                    {
                      logger?.Log("CloneGhObjects error when updating internal Hops document", "Error", err);
                    }
                  }
                }
              }

              if (copies[index] is GH_Component && copies[index] is not GH_Cluster)
              {
                var copiedComponent = copies[index] as GH_Component;
                var origCompnent = origActuallyCopied[index] as GH_Component;

                // Copy the pivots and bounds of the input and output parameters from the original component.
                // Note: if there are no inputs, or no outputs, then we skip them
                if (copiedComponent.Params.Input != null && copiedComponent.Params.Input.Any() == true)
                {
                  // Parameters are paired by index, and the loop runs over the copy's count, so
                  // the original must have at least as many inputs as the copy.
                  for (var i = 0; i < copiedComponent.Params.Input.Count; ++i)
                  {
                    if (copiedComponent.Params.Input[i].Attributes == null)
                    {
                      copiedComponent.Params.Input[i].CreateAttributes();
                    }

                    // Update pivot here
                    copiedComponent.Params.Input[i].Attributes.Pivot = new System.Drawing.PointF(((GH_Component)origActuallyCopied[index]).Params.Input[i].Attributes.Pivot.X, ((GH_Component)origActuallyCopied[index]).Params.Input[i].Attributes.Pivot.Y);

                    // Update the bounds here
                    copiedComponent.Params.Input[i].Attributes.Bounds = new System.Drawing.RectangleF(origCompnent.Params.Input[i].Attributes.Bounds.X, origCompnent.Params.Input[i].Attributes.Bounds.Y, origCompnent.Params.Input[i].Attributes.Bounds.Width, origCompnent.Params.Input[i].Attributes.Bounds.Height);
                  }
                }


                if (copiedComponent.Params.Output != null && copiedComponent.Params.Output.Any() == true)
                {
                  // The same index pairing applies to outputs: the original needs at least as many
                  // outputs as the copy.
                  for (var i = 0; i < copiedComponent.Params.Output.Count; ++i)
                  {
                    if (copiedComponent.Params.Output[i].Attributes == null)
                    {
                      copiedComponent.Params.Output[i].CreateAttributes();
                    }

                    copiedComponent.Params.Output[i].Attributes.Pivot = new System.Drawing.PointF(((GH_Component)origActuallyCopied[index]).Params.Output[i].Attributes.Pivot.X, ((GH_Component)origActuallyCopied[index]).Params.Output[i].Attributes.Pivot.Y);
                    copiedComponent.Params.Output[i].Attributes.Bounds = new System.Drawing.RectangleF(origCompnent.Params.Output[i].Attributes.Bounds.X, origCompnent.Params.Output[i].Attributes.Bounds.Y, origCompnent.Params.Output[i].Attributes.Bounds.Width, origCompnent.Params.Output[i].Attributes.Bounds.Height);
                  }
                }
              }
            }


            foreach (var group in groups)
            {
              foreach (var id in group.ObjectIDs.ToList())  // so to make a copy else loop breaks
              {
                // Only ids of cluster members get their copy's id added; ids of originals outside
                // this set are removed, and other member ids stay as they are.
                if (origById.ContainsKey(id) && origById[id] is GH_Cluster && remapped.ContainsKey(id))
                {
                  group.AddObject(remapped[id]);
                }

                if (origById.ContainsKey(id) == false)
                {
                  group.RemoveObject(id);
                }
              }
            }


          }
          catch (Exception e)
          {
            logger?.Log("CloneGhObjects unexpected error", e);

          }

          // Success means every recorded original also has a copy. Exceptions in the extraction
          // phase are logged but do not change this result by themselves.
          return copies?.Count == origActuallyCopied?.Count;
      }
      });

    foundAtLeastOnePlaceholderArg = foundAtLeastOnePlaceholder;
    // On failure both output lists are null, while the placeholder flag is set in either case.
    copiesArg = wasCloningCompletedSuccessfully == true ? copies : null;
    origActuallyCopiedArg = wasCloningCompletedSuccessfully == true ? origActuallyCopied : null;

    return wasCloningCompletedSuccessfully;
  }


  /// <summary>
  /// Clones one object by archive round trip on the UI thread under Helper.archiveLock: a new
  /// instance of the same runtime type reads back the serialised state. For parameters, the
  /// original pivot is put on the copy. Returns null for null input, or on any exception, which is
  /// logged.
  /// </summary>
  public static IGH_DocumentObject CloneGhObject(this IGH_DocumentObject obj, IFileLogger logger)
  {
    if (obj == null)
    {
      return null;
    }

    return Helper.RunOnUiThread(() =>
    {
      lock (Helper.archiveLock)
      {
        try
        {
          // Serialise to bytes
          var archive = new GH_Archive();
          // The pivot is null unless the object is a parameter with attributes.
          var pivot = obj is IGH_Param param && param.Attributes?.Pivot is var p && p.HasValue ? new PointF?(param.Attributes.Pivot) : null;
          archive.AppendObject(obj, "Obj");
          var reconstructed = (IGH_DocumentObject)Activator.CreateInstance(obj.GetType());
          var binary = archive.Serialize_Binary().ToArray();

          // Deserialise
          var copyArchive = new GH_Archive();
          copyArchive.Deserialize_Binary(binary);
          var copiedObjects = new List<IGH_DocumentObject>();

          // extract required object from our copy archive
          copyArchive.ExtractObject(reconstructed, "Obj");

          if (reconstructed is IGH_Param reconstructedParam)
          {
            if (reconstructedParam.Attributes == null)
            {
              reconstructedParam.CreateAttributes();
            }

            if (pivot.HasValue && pivot.HasValue)
            {
              reconstructedParam.Attributes.Pivot = pivot.Value;
            }
          }

          return reconstructed;
        }
        catch (Exception e)
        {
          var typeName = obj?.GetType()?.Name;
          logger?.Log("CloneGhObject error", e, "TypeName", typeName);
          return null;
        }
      }
    });
  }

  /// <summary>
  /// Clones the objects with CloneGhObjects into a new GH_Document and rewires sources among the
  /// copies. It also remaps group membership and moves each copy's pivot to its original pivot
  /// minus the reference group's bounds location. Returns (true, null) on success, or (false,
  /// message) with newDoc set to null.
  /// </summary>
  public static Tuple<bool, string?> CloneObjectsAndApplyToDoc(this IEnumerable<IGH_DocumentObject> originalObjects, GH_Group referenceGroup, IFileLogger logger, out GH_Document? newDoc)
  {
    newDoc = null;

    try
    {
      if (originalObjects == null)
      {
        return new Tuple<bool, string?>(false, "originalObjects cannot be null.");
      }
      if (referenceGroup == null)
      {
        return new Tuple<bool, string?>(false, "referenceGroup cannot be null.");
      }

      var objs = originalObjects.ToList();
      if (objs.CloneGhObjects(logger, out var origCopied, out var copied, out var placeholdersFound) == false)
      {
        return new Tuple<bool, string?>(false, "Cloning count mismatch.");
      }
      // From here on objs holds only the originals that got a copy, aligned by index with copied.
      objs = origCopied;

      // Generate mapping to clones by original GUID
      var origToCopy = new Dictionary<Guid, IGH_DocumentObject>();
      for (int i = 0; i < objs.Count; i++)
      {
        origToCopy[objs[i].InstanceGuid] = copied[i];
      }

      // Generate mapping from original params to cloned params, for components and standalone params
      var paramToParam = new Dictionary<Guid, IGH_Param>();
      // Component parameters are paired by index between original and copy, while standalone
      // parameters map to their own copy. The map lets a source found on an original be swapped
      // for its cloned counterpart.
      foreach (var obj in objs)
      {
        if (obj is GH_Component comp)
        {
          if (origToCopy.TryGetValue(comp.InstanceGuid, out var newObj) && newObj is GH_Component newComp)
          {
            // Inputs
            for (int i = 0; i < comp.Params.Input.Count; i++)
            {
              var param = comp.Params.Input[i];
              var newParam = newComp.Params.Input[i];
              paramToParam[param.InstanceGuid] = newParam;
            }
            // Outputs
            for (int i = 0; i < comp.Params.Output.Count; i++)
            {
              var param = comp.Params.Output[i];
              var newParam = newComp.Params.Output[i];
              paramToParam[param.InstanceGuid] = newParam;
            }
          }
        }
        else if (obj is IGH_Param orphan && (obj is GH_Component) == false)
        {
          if (origToCopy.TryGetValue(orphan.InstanceGuid, out var newObj))
          {
            if (newObj is IGH_Param newParam && !paramToParam.ContainsKey(orphan.InstanceGuid))
            {
              paramToParam[orphan.InstanceGuid] = newParam;
            }
          }
        }
      }

      // Groups are added to the document last, once their member lists point at the copies.
      var nonGroups = copied.Where(o => o is not GH_Group).ToList();
      var copiedGroups = copied.OfType<GH_Group>().ToList();

      if (newDoc == null)
      {
        newDoc = new GH_Document();
      }

      // Add the non-group copies to the document
      foreach (var obj in nonGroups)
      {
        newDoc.AddObject(obj, false);
      }

      // Fix the connections
      foreach (var obj in objs)
      {
        if (obj is GH_Component comp)
        {
          if (origToCopy.TryGetValue(comp.InstanceGuid, out var newObj) && newObj is GH_Component newComp)
          {
            for (int i = 0; i < comp.Params.Input.Count; i++)
            {
              var oldParam = comp.Params.Input[i];
              var newParam = newComp.Params.Input[i];

              // The copy's existing sources are removed first. Each original source is then
              // re-added only if it maps to a copied parameter, so links to objects outside the
              // set are lost; for example, an input fed by a copied slider and an outside panel
              // ends up with only the slider's copy.
              var originalSources = oldParam.Sources.ToList();
              try
              {
                foreach (var src in newParam.Sources.ToList())
                {
                  newParam.RemoveSource(src);
                }
              }
              catch (Exception ex)
              {
                // Any failure while rewiring discards the new document and returns the exception
                // message.
                newDoc = null;
                return new Tuple<bool, string?>(false, "Error removing source(s): " + ex.Message);
              }

              try
              {
                foreach (var src in originalSources)
                {
                  if (paramToParam.TryGetValue(src.InstanceGuid, out var mappedParam))
                  {
                    newParam.AddSource(mappedParam);
                  }
                }
              }
              catch (Exception ex)
              {
                newDoc = null;
                return new Tuple<bool, string?>(false, "Error adding source(s): " + ex.Message);
              }
            }
          }
        }
      }

      // Connect the standalone params
      foreach (var obj in objs.Where(o => o is IGH_Param && (o is GH_Component) == false).Cast<IGH_Param>().ToList())
      {
        if (origToCopy.TryGetValue(obj.InstanceGuid, out var newObj))
        {
          if (newObj is IGH_Param newParam)
          {
            var originalSources = obj.Sources.ToList();
            try
            {
              foreach (var src in newParam.Sources.ToList())
              {
                newParam.RemoveSource(src);
              }
            }
            catch (Exception ex)
            {
              newDoc = null;
              return new Tuple<bool, string?>(false, "Error removing standalone source(s): " + ex.Message);
            }
            try
            {
              foreach (var src in originalSources)
              {
                if (paramToParam.TryGetValue(src.InstanceGuid, out var mappedParam))
                {
                  newParam.AddSource(mappedParam);
                }
              }
            }
            catch (Exception ex)
            {
              newDoc = null;
              return new Tuple<bool, string?>(false, "Error adding standalone source(s): " + ex.Message);
            }
          }
        }
      }

      // Update copied GH_Group objects' content references - the group type is neither a component... or a genuine param so it doesn't fit in either loop above
      foreach (var group in copiedGroups)
      {
        // Collect new IDs that should go in the group
        var newIds = new List<Guid>();
        // Members outside the cloned set have no mapping and are dropped from the group.
        foreach (var id in group.ObjectIDs)
        {
          if (origToCopy.TryGetValue(id, out var newObj))
          {
            newIds.Add(newObj.InstanceGuid);
          }
        }

        // Remove all old references if any exist
        if (group.ObjectIDs?.Any() == true)
        {
          foreach (var id in group.ObjectIDs.ToList())
          {
            group.RemoveObject(id);
          }
        }

        // Add new references
        foreach (var id in newIds)
        {
          group.AddObject(id);
        }

        newDoc.AddObject(group, false);
      }

      // Adjust positions relative to the location of the reference group
      var referenceGroupLocFirstParam = referenceGroup.Attributes.Bounds.Location;
      foreach (var kvp in origToCopy)
      {
        var orig = objs.FirstOrDefault(o => o.InstanceGuid == kvp.Key);

        if (orig?.Attributes != null && kvp.Value.Attributes != null)
        {
          var pivot = orig.Attributes.Pivot;
          var dx = pivot.X - referenceGroupLocFirstParam.X;
          var dy = pivot.Y - referenceGroupLocFirstParam.Y;

          kvp.Value.Attributes.Pivot = new PointF(dx, dy);
        }
      }

      return new Tuple<bool, string?>(true, null);
    }
    catch (Exception ex)
    {
      newDoc = null;
      return new Tuple<bool, string?>(false, ex.Message);
    }
  }

  /// <summary>
  /// Gives every non-cluster object, and each component's inputs and outputs, a new InstanceGuid.
  /// It then swaps old ids for new ones in the member lists of groups found among objs. Clusters
  /// keep their ids, group members outside objs keep theirs, and two objects sharing an old id make
  /// oldToNew.Add throw.
  /// </summary>
  public static void UpdateGuids(this IEnumerable<IGH_DocumentObject> objs)
  {
    var oldToNew = new Dictionary<Guid, Guid>();
    var id = Guid.Empty;
    var groups = new List<GH_Group>();
    foreach (var obj in
      objs
      .Where(o => o is not GH_Cluster)
    )
    {
      id = obj.InstanceGuid;
      obj.NewInstanceGuid();
      oldToNew.Add(id, obj.InstanceGuid);

      if (obj is GH_Component comp)
      {
        foreach (var inp in comp.Params.Input)
        {
          id = inp.InstanceGuid;
          inp.NewInstanceGuid();
          oldToNew.Upsert(id, inp.InstanceGuid);
        }
        foreach (var outp in comp.Params.Output)
        {
          id = outp.InstanceGuid;
          outp.NewInstanceGuid();
          oldToNew.Upsert(id, outp.InstanceGuid);
        }
      }
      else if (obj is GH_Group group && group.ObjectIDs != null && group.ObjectIDs.Any())
      {
        groups.Add(group);
      }
    }

    
    if (groups != null && groups.Any())
    {
      foreach(var group in groups)
      {
        // ToList takes a snapshot of the ids, so removing and adding members inside the loop does
        // not disturb the enumeration.
        foreach (var objId in group.ObjectIDs.ToList().Where(g => oldToNew.ContainsKey(g)))
        {
          group.RemoveObject(objId);
          group.AddObject(oldToNew[objId]);
        }
      }
    }

  }


  /// <summary>
  /// Empty groups never qualify. A group whose nickname does not start with RH_ qualifies whenever
  /// it has members, while an RH_ group needs two or more. For example, a one-member RH_OUT group
  /// gives false, and a one-member group named Points gives true.
  /// </summary>
  public static bool CouldBeSnippet(this GH_Group g)
  {
    if (g.ObjectIDs.Count > 0)
    {
      return (g.NickName?.StartsWith("RH_") == true && g.ObjectIDs.Count > 1) || g.NickName?.StartsWith("RH_") != true;
    }
    return false;
  }


  public static string DefaultNickName(this ScriptComponentContainerNode an) 
  {
    // CSharp and Python3 each have their own default nickname, and any other format chooses
    // between two CanvasContext names based on IsRhino8. an.Component must be a GH_Component, or
    // the cast throws.
    if (an.ContentFormat == ContentFormat.CSharp)
    {
      return Document.CanvasContext.DefaultCSharpNickName;
    }
    else if (an.ContentFormat == ContentFormat.Python3)
    {
      return Document.CanvasContext.DefaultRhino8Python3NickName;
    }
    else
    {
      if (((GH_Component)an.Component).IsRhino8() == false)
      {
        return Document.CanvasContext.DefaultRhino8IronPythonNickName;
      }
      else
      {
        return Document.CanvasContext.DefaultRhino7PythonNickName;
      }
    }
  }

  // Determines if a point lies within the bounds, edges inclusive
  public static bool ContainsPoint(this RectangleF rect, PointF point) => point.X >= rect.X && point.X <= rect.X + rect.Width && point.Y >= rect.Y && point.Y <= rect.Y + rect.Height;

  /// <summary>
  /// The document overload lists the top-level objects and defers to the list version.
  /// </summary>
  public static List<Guid> ExtractInstanceGuids(this GH_Document doc, IFileLogger logger) => ExtractInstanceGuids(doc.Objects.ToList(), logger);
  public static List<Guid> ExtractInstanceGuids(this List<IGH_DocumentObject> objs, IFileLogger logger)
  {
    // Collects InstanceGuids in walk order: each non-cluster object, then its component inputs,
    // then its outputs, which is the order ApplyInstanceGuids hands guids to components. The walk
    // stops at the first top-level object whose id was already collected and returns what was
    // gathered so far. Parameter ids are added without that check, and errors are logged with the
    // partial list returned.
    var instanceCollisionLookup = new HashSet<Guid>();
    var instanceGuids = new List<Guid>();


    try
    {
      foreach (var obj in objs.Where(o => o is not GH_Cluster))
      {
        if (instanceCollisionLookup.Contains(obj.InstanceGuid) == true)
        {
          break;
        }

        instanceGuids.Add(obj.InstanceGuid);
        instanceCollisionLookup.Add(obj.InstanceGuid);

        if (obj is GH_Component comp)
        {
          foreach (var inp in comp.Params.Input)
          {
            instanceGuids.Add(inp.InstanceGuid);
            instanceCollisionLookup.Add(inp.InstanceGuid);
          }
          foreach (var outp in comp.Params.Output)
          {
            instanceGuids.Add(outp.InstanceGuid);
            instanceCollisionLookup.Add(outp.InstanceGuid);
          }
        }
      }


    }
    catch (Exception ex)
    {
      logger?.Log("ExtractInstanceGuids error", ex);
    }

    return instanceGuids;
  }

  // For updating docObjects with a set of instance guids
  public static void ApplyInstanceGuids(this IEnumerable<IGH_DocumentObject?> docObjects, List<Guid> guids)
  {
    // Assigns guids from the list, in order, to non-null, non-cluster objects and to their
    // component inputs then outputs, and rewrites group member ids through the old-to-new map. It
    // stops when the list runs out or when the next top-level guid already belongs to one of
    // docObjects, and later objects keep their ids. For example, with three guids, a component
    // with one input and one output takes all three, and a slider after it keeps its id.
    if (guids == null || guids.Count == 0 || docObjects == null)
    {
      return;
    }
    else
    {
      var index = 0;
      var countGuids = guids.Count;
      // takenIds holds the ids from before any change, so a list whose first guid is already used
      // by one of these objects stops at the first object and changes nothing.
      var takenIds = new HashSet<Guid>();

      foreach (var docObj in docObjects)
      {
        takenIds.Add(docObj.InstanceGuid);
      }

      var oldToNew = new Dictionary<Guid, Guid>();
      var id = Guid.Empty;
      var groups = new List<GH_Group>();
      foreach (var obj in
        docObjects
        .Where(o => o != null && o is not GH_Cluster)
      )
      {
        if (index >= countGuids)
        {
          break;
        }

        // Stop if the guid is already taken by one of the objects
        else if (takenIds.Contains(guids[index]) == true)
        {
          break;
        }

        id = obj.InstanceGuid;
        obj.NewInstanceGuid(guids[index]);
        oldToNew.Upsert(id, guids[index]);
        index++;

        if (obj is GH_Component comp)
        {
          if (comp?.Params?.Input != null && comp.Params.Input.Any() == true)
          {
            foreach (var inp in comp.Params.Input)
            {
              if (index >= countGuids)
              {
                break;
              }
              // Parameters are renamed through IGH_InstanceDescription, and the taken-id check is
              // not repeated for them.
              var inst = inp as IGH_InstanceDescription;
              if (inst is not null)
              {
                id = inst.InstanceGuid;
                inst.NewInstanceGuid(guids[index]);
                oldToNew.Upsert(id, guids[index]);
                index++;
              }
            }
          }

          if (comp?.Params?.Output != null && comp.Params.Output.Any() == true)
          {
            foreach (var outp in comp.Params.Output)
            {
              if (index >= countGuids)
              {
                break;
              }

              var instOut = outp as IGH_InstanceDescription;
              if (instOut is not null)
              {
                id = instOut.InstanceGuid;
                instOut.NewInstanceGuid(guids[index]);
                oldToNew.Upsert(id, guids[index]);
                index++;
              }
            }
          }
        }
        else if (obj is GH_Group group && group.ObjectIDs != null && group.ObjectIDs.Any())
        {
          // A group with members takes a second guid from the list here, replacing the one set
          // above, so it advances index by two.
          if (index >= countGuids)
          {
            break;
          }

          else if (takenIds.Contains(guids[index]) == true)
          {
            break;
          }

          id = obj.InstanceGuid;
          obj.NewInstanceGuid(guids[index]);
          groups.Add(group);
          oldToNew.Upsert(id, guids[index]);
          index++;
        }
      }
      if (groups != null && groups.Any())
      {
        foreach (var group in groups)
        {
          // Members renamed in this call are swapped to their new ids; members outside docObjects
          // stay unchanged.
          foreach (var objId in group.ObjectIDs.ToList().Where(g => oldToNew.ContainsKey(g)))
          {
            group.RemoveObject(objId);
            group.AddObject(oldToNew[objId]);
          }
        }
      }
    }
  }

  /// <summary>
  /// Immutable snapshot of a document's modified flag, view target and zoom factor, as recorded by
  /// RecordAndUpdateDocumentStates before it changes them.
  /// </summary>
  public readonly struct DocumentState
  {
    public bool IsModified { get; }
    public System.Drawing.Point ViewTarget { get; }
    public float ZoomFactor { get; }

    public DocumentState(bool isModified, System.Drawing.Point viewTarget, float zoomFactor)
    {
      IsModified = isModified;
      ViewTarget = viewTarget;
      ZoomFactor = zoomFactor;
    }
  }

}
