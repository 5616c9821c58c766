/*
 * Treats a canvas group as a container node whose state lives in the group's Description text:
 * free text, optionally followed by marker sections from ScriptComponentContainerNode, one of
 * which lists original GUIDs one per line. Description reads only the free text, OriginalGuids
 * parses and rewrites the GUID section, and Disconnect wipes the whole text. The host and canvas
 * lookups climb through parent document nodes, passing over snippet containers.
 * ReplaceDocumentNode applies a replacement snippet into the group, then rebuilds this node's
 * document node and child links.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DefinitionLibrary.Hierarchy
{
    /// <summary>
    /// Represents a GH_Group.
    /// </summary>
    public class SnippetContainerNode : ContainerNode
    {
        public override string ContainerTypeStr => "snippet";

        public override string FilePath => string.Empty;

        /// <summary>
        /// Returns the text before the first marker with trailing line breaks trimmed, or null when
        /// that text is empty or passes the Eq test against CanvasContext.DefaultGroupDescription;
        /// "Walls\r\n\r\n" followed by the original-info marker gives "Walls".
        /// </summary>
        public override string Description {
            get {
                string desc = this.Component.Description;
                if (string.IsNullOrEmpty(desc))
                    return null;

                int connStrSubstringIndex = desc.IndexOf(ScriptComponentContainerNode.ConnectionStringSubstring);
                int origInfoSubstringIndex = desc.IndexOf(ScriptComponentContainerNode.OriginalInfoSubstring);

                string trimmed = desc;

                if (connStrSubstringIndex < 0 && origInfoSubstringIndex < 0)
                {
                    trimmed = desc;
                }
                else if (connStrSubstringIndex >= 0 && origInfoSubstringIndex < 0)
                {
                    trimmed = desc.Substring(0, connStrSubstringIndex).TrimEnd('\r', '\n');
                }
                else if (connStrSubstringIndex < 0 && origInfoSubstringIndex >= 0)
                {
                    trimmed = desc.Substring(0, origInfoSubstringIndex).TrimEnd('\r', '\n');
                }
                else
                {
                    // Both markers present: cut at whichever comes first, so neither section leaks
                    // into the result.
                    int endIndex = Math.Min(connStrSubstringIndex, origInfoSubstringIndex);
                    trimmed = desc.Substring(0, endIndex).TrimEnd('\r', '\n');
                }

                if (!string.IsNullOrEmpty(trimmed) && !trimmed.Eq(CanvasContext.DefaultGroupDescription))
                    return trimmed;

                return null;
            }
            // Assignments are ignored; the value is always derived from the group's description.
            protected set { }
        }
        
        /// <summary>
        /// Reads the section after the original-info marker: blank lines are dropped, each line is
        /// trimmed and split on commas, and its first field is kept when it parses as a Guid, so
        /// "&lt;guid&gt;,extra" yields that Guid and a non-Guid line is skipped. Null when there is
        /// no description or no marker; an empty list when the marker has no parsable lines.
        /// </summary>
        public List<Guid> OriginalGuids {
            get {
                string desc = this.Component?.Description;

                if (string.IsNullOrEmpty(desc))
                    return null;

                int origInfoSubstringIndex = desc.IndexOf(ScriptComponentContainerNode.OriginalInfoSubstring);
                if (origInfoSubstringIndex < 0)
                    return null;

                var origInfoLines = desc
                    .Substring(origInfoSubstringIndex + ScriptComponentContainerNode.OriginalInfoSubstring.Length)
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    ?.Select(line => line.Trim()).ToList();

                List<Guid> origGuids = new List<Guid>();
                foreach (var line in origInfoLines)
                {
                    var parts = line.Split(',');

                    if (parts != null && parts.Length > 0 && Guid.TryParse(parts[0], out var guid))
                        origGuids.Add(guid);
                }

                return origGuids;
            }
            // Rewrites the GUID section: the marker line first, then one GUID per line, separated
            // from any preceding text by a blank line.
            set {
                var existingDescr = this.Component.Description;

                // One slot per GUID plus one for the marker; a null list gives a single-slot array
                // holding only the marker.
                var origInfoLines = new string[(value?.Count ?? 0) + 1];
                origInfoLines[0] = ScriptComponentContainerNode.OriginalInfoSubstring;
                for (int i = 0; i < (value?.Count ?? 0); i++)
                    origInfoLines[i + 1] = value[i].ToString();

                if (string.IsNullOrEmpty(existingDescr))
                    existingDescr = "";

                int origInfoSubstringIndex = existingDescr.IndexOf(ScriptComponentContainerNode.OriginalInfoSubstring);
                if (origInfoSubstringIndex < 0)
                {
                    if ((value != null) && (value.Any()))
                    {
                        if (string.IsNullOrEmpty(existingDescr))
                            existingDescr = string.Join(Environment.NewLine, origInfoLines);
                        else
                            existingDescr += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, origInfoLines);
                    }
                }
                else
                {
                    // Existing marker: drop it and everything after it, then add the section back
                    // only when the list has items, so a null or empty list removes the section.
                    existingDescr = existingDescr.Substring(0, origInfoSubstringIndex);

                    if ((value != null) && (value.Any()))
                        existingDescr += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, origInfoLines);
                }

                // Write back when text remains or a marker was removed; with no text and no
                // marker, the group description isn't touched.
                if (!string.IsNullOrEmpty(existingDescr) || origInfoSubstringIndex >= 0)
                    this.Component.Description = existingDescr;
            }
        }

        /// <summary>
        /// At each level, the first parent container that isn't a snippet container supplies the
        /// result; if all are snippets, the walk continues from the first one's parent document,
        /// and a document with no parent containers is returned as the top level. A
        /// non-DocumentNode container document makes the cast throw, while a top-level one gives
        /// null.
        /// </summary>
        public override IDocumentNode GetHostDocumentNode()
        {
            IDocumentNode doc = this.ParentDocumentNode;
            while (doc != null)
            {
                var containers = doc.ParentContainers;
                if (containers != null && containers.Count > 0)
                {
                    foreach (var container in containers)
                    {
                        if (!(container is SnippetContainerNode))
                            return (DocumentNode)container.DocumentNode;
                    }

                    doc = containers.First().ParentDocumentNode;
                }
                else
                {
                    return doc as DocumentNode;
                }
            }
            return null;
        }

        /// <summary>
        /// Same walk as GetHostDocumentNode, so for a given tree both return the same node.
        /// </summary>
        public override IDocumentNode GetCanvasDocumentNode()
        {
            IDocumentNode doc = this.ParentDocumentNode;
            while (doc != null)
            {
                var containers = doc.ParentContainers;
                if (containers != null && containers.Count > 0)
                {
                    foreach (var container in containers)
                    {
                        if (!(container is SnippetContainerNode))
                            return (DocumentNode)container.DocumentNode;
                    }

                    doc = containers.First().ParentDocumentNode;
                }
                else
                {
                    return doc as DocumentNode;
                }
            }
            return null;
        }

        public SnippetContainerNode(Guid instanceId, IDocumentNode parentDocumentNode, IFileLogger logger) :
            base(instanceId, parentDocumentNode, logger)
        {
        }

        /// <summary>
        /// Hands SnippetUtilities.ApplySnippet the canvas document, the current snippet objects,
        /// the replacement's document, the description as message, a repositioning callback and
        /// this group. Then a fresh snippet document node is linked in, the replacement's child
        /// containers are reparented to it, and canvas cached data is cleared. Any exception, such
        /// as a failed cast or a null canvas document, is swallowed and yields false.
        /// </summary>
        public override bool ReplaceDocumentNode(IDocumentNode replacementDocumentNode, string nickName, string description, bool newIsExternalised, string filePath = null)
        {
            var doc = this.GetCanvasDocumentNode();

            string userFacingMessage = description;

            try
            {
                GH_Document targetDoc = ((DocumentNode)doc).Document;
                List<IGH_DocumentObject> sourceObjs = ((DocumentNodeForSnippet)DocumentNode).SnippetObjects;
                GH_Group targetGroup = (GH_Group)this.Component;
                GH_Document sourceDoc = ((DocumentNode)replacementDocumentNode).Document;
                // Adapts ApplyRepositioning to the four-argument callback ApplySnippet takes; the
                // document argument is not passed on.
                Action<GH_Document, List<IGH_DocumentObject>, float, float> repositionAction = (d, objs, x, y) =>
                {
                    SnippetUtilities.ApplyRepositioning(objs, x, y);
                };

                // attempt to transfer the snippet
                SnippetUtilities.ApplySnippet(targetDoc, sourceObjs, sourceDoc, userFacingMessage, repositionAction, targetGroup, out var origGuids);

                // reset the docnode
                this.DocumentNode = new DocumentNodeForSnippet(this.logger);

                this.DocumentNode.AddParentContainer(this);
                foreach (IContainerNode childContainer in replacementDocumentNode.ChildContainers)
                {
                    this.DocumentNode.AddChildContainer(childContainer);
                    childContainer.ParentDocumentNode = this.DocumentNode;
                }

                // reset the doc node objs list
                doc.ClearCachedData();

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Clears cached data on the canvas document and this node's document node, then nulls the
        /// group description, removing the free text and every marker section including the
        /// original GUIDs.
        /// </summary>
        public override bool Disconnect(bool disentangle = true)
        {
            this.GetCanvasDocumentNode().ClearCachedData();
            this.DocumentNode.ClearCachedData();

            this.Component.Description = null;

            return true;
        }
    }
}
