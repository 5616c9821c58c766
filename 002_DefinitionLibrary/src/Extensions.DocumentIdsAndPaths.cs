/*
 * Sets document ids on a Grasshopper document and on the cluster documents nested in it. It also
 * reloads a cluster from a file while keeping its wiring, builds save paths for definitions, and
 * reads or writes the remote location of Hops components through dynamic binding.
 * AssignTopAndClusterDocumentIds walks the cluster tree and calls AssignDocumentId for each
 * document. AssignDocumentId picks the Guid and hands it to the Guid overload, which does the
 * write, wrapping owner-less documents in a temporary GH_Cluster under the shared DocIdAssignLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary
{
    public static partial class Extensions
    {
        /// <summary>
        /// Only the top document receives originalGuid. Each cluster document gets null, so under
        /// UseOriginal it falls back on the original id in its own revision data, or on Guid.Empty
        /// when that is missing. A cluster document is recursed into only when it has clusters of
        /// its own.
        /// </summary>
        public static void AssignTopAndClusterDocumentIds(this GH_Document doc, DocumentIdsAction documentIdsAction, Guid? originalGuid, IFileLogger logger)
        {
            if (documentIdsAction == DocumentIdsAction.Unchanged)
                return;

            AssignDocumentId(doc, documentIdsAction, originalGuid, logger);

            var clusters = doc.Clusters();
            if (clusters == null || clusters.Count == 0)
                return;

            foreach (var item in clusters)
            {
                var clusterDoc = item.Document(null);
                AssignDocumentId(clusterDoc, documentIdsAction, null, logger);

                var subClusters = clusterDoc.Clusters()?.ToList();
                if (subClusters != null && subClusters.Any())
                    AssignTopAndClusterDocumentIds(clusterDoc, documentIdsAction, null, logger);
            }
        }

        public static void AssignDocumentId(this GH_Document doc, DocumentIdsAction documentIdsAction, Guid? originalGuid, IFileLogger logger)
        {
            var rev = doc.ExtractRevision();
            // Nothing is written when there is no revision data and no originalGuid. For any
            // action other than UseOriginal, guid stays Guid.Empty and that value is assigned.
            // Under UseOriginal, originalGuid wins over the revision's OriginalDocumentId, and an
            // empty stored id is ignored.
            if ((rev == null && originalGuid == null) || documentIdsAction == DocumentIdsAction.Unchanged)
                return;

            var guid = default(Guid);

            if (documentIdsAction == DocumentIdsAction.UseOriginal)
            {
                if (originalGuid != null)
                    guid = originalGuid.Value;
                else if (rev != null && rev.OriginalDocumentId != null && rev.OriginalDocumentId.Value != default(Guid))
                    guid = rev.OriginalDocumentId.Value;
            }

            AssignDocumentId(doc, guid);
        }

        public static void AssignDocumentId(this GH_Document doc, Guid newGuid)
        {
            // The id is written through GH_Cluster.DocumentId, so an owner-less document is
            // wrapped in a throwaway cluster and detached again afterwards. Its project file name
            // is saved first and put back only if it was non-empty. An owner that is not a
            // GH_Cluster makes the cast below throw InvalidCastException.
            if (doc.Owner == null)
            {
                var projectFileName = doc.Properties.ProjectFileName;
                lock (DocIdAssignLock)
                {
                    var cluster = new GH_Cluster();
                    cluster.CreateFromDocument(doc);
                    cluster.DocumentId = newGuid;
                }
                doc.Owner = null;
                if (!string.IsNullOrEmpty(projectFileName))
                    doc.Properties.ProjectFileName = projectFileName;
            }
            else
            {
                ((GH_Cluster)doc.Owner).DocumentId = newGuid;
            }
        }

        public static void SetClusterFilePathToSlug(this GH_Cluster cluster, string filePath)
        {
            cluster.CreateFromFilePath(filePath);
        }

        public static void ReplaceCluster(this GH_Cluster cluster, string filePath)
        {
            // Wiring is copied into new lists before CreateFromFilePath replaces the parameters,
            // then restored by position. Input i gets back its old sources, and each old recipient
            // of output i is connected to the new output i. Only the shorter range is rewired, so
            // 3 old inputs and 2 new ones restore inputs 0 and 1 and drop the third's sources.
            var inputs = cluster.Params.Input?.Select(i => i.Sources.ToList())?.ToList();
            var outputs = cluster.Params.Output?.Select(i => i.Recipients.ToList())?.ToList();

            cluster.CreateFromFilePath(filePath);

            if (inputs != null && inputs.Count > 0)
            {
                var maxIndex = Math.Min(inputs.Count(), cluster.Params.Input.Count());
                for (int i = 0; i < maxIndex; i++)
                {
                    cluster.Params.Input[i].RemoveAllSources();
                    foreach (var source in inputs[i])
                        cluster.Params.Input[i].AddSource(source);
                }
            }

            if (outputs != null && outputs.Count > 0)
            {
                var maxIndex = Math.Min(outputs.Count(), cluster.Params.Output.Count());
                for (int i = 0; i < maxIndex; i++)
                {
                    foreach (var recipient in outputs[i])
                        recipient.AddSource(cluster.Params.Output[i]);
                }
            }
        }

        /// <summary>
        /// The name is slug.version.gh, plus "cluster" for clusters, so slug "beam" with version
        /// "2" gives beam.2.ghcluster. If that file exists, a 12-digit local timestamp
        /// (yyMMddHHmmss) is inserted after the slug, and the new path is not checked again.
        /// </summary>
        public static string GetDefinitionSaveFilePath(this SlugNameVersion snv, string saveDirectory, bool isCluster, bool adjustIfFileExists = true)
        {
            var fPath = Path.Combine(saveDirectory, $"{snv.Slug}.{snv.Version}.gh" + (isCluster ? "cluster" : ""));

            if (adjustIfFileExists && File.Exists(fPath))
            {
                var timePart = DateTime.Now.ToString("yyMMddHHmmss");
                fPath = Path.Combine(saveDirectory, $"{snv.Slug}.{timePart}.{snv.Version}.gh" + (isCluster ? "cluster" : ""));
            }

            return fPath;
        }        

        public static bool StartsWithEvenLetter(this string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;

            // Parity is taken from the offset from 'a' plus one after lowercasing, so "b" and "D"
            // give 2 and 4 and return true, while "a" gives 1 and returns false.
            var c = char.ToLower(input[0]);
            if (char.IsLetter(c))
            {
                int alphabetPosition = c - 'a' + 1;
                return alphabetPosition % 2 == 0;
            }

            return false;
        }

        public static V GetOrDefault<U, V>(this Dictionary<U, V> d, U k, V @default)
        {
            if (d.ContainsKey(k))
                return d[k];

            return @default;
        }

        public static V GetOrDefault<U, V>(this ConcurrentDictionary<U, V> d, U k, V @default)
        {
            if (d.TryGetValue(k, out var value))
                return value;

            return @default;
        }

        public static bool GetHopsPath(this IGH_DocumentObject obj, out string path)
        {
            // path is null whenever false is returned. The object must be a GH_Component that
            // IsHops accepts, and any failure of the dynamic read is caught and reported as false.
            path = null;

            if (!(obj is GH_Component comp && IsHops(obj)))
                return false;

            try
            {
                dynamic hopsComponent = comp;
                path = hopsComponent.RemoteDefinitionLocation;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool SetHopsPath(this IGH_DocumentObject obj, string newPath)
        {
            // Returns true only when the dynamic assignment to RemoteDefinitionLocation completes
            // without throwing.
            if (!(obj is GH_Component comp && IsHops(obj)))
                return false;

            try
            {
                dynamic hopsComponent = comp;
                hopsComponent.RemoteDefinitionLocation = newPath;
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

    }
}
