/*
 * Replaces either a Hops component's internalised definition bytes or its remote definition
 * location by a serialization round trip. The component writes its full state into a fresh
 * instance of this reader/writer, one item is overwritten, and the component reads the same object
 * back. The round trip runs on a task whose wait is bounded by a ten-second cancellation.
 * ChangeInternalDefinition wraps the round trip: it first records parameter layouts and wiring in
 * the host document, then afterwards rewires inputs and downstream consumers and restores pivots
 * and bounds by position. The component stays locked during the swap, and file logging is paused
 * around the round trip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.Document
{
    /// <summary>
    /// Nested chunks made through CreateChunk are also of this type, so a whole component tree
    /// written into it can be read back unchanged.
    /// </summary>
    public class GH_ReaderWriterForHops : GH_ReaderWriterBase
    {
        /// <summary>
        /// Item name under which the written component state holds the definition bytes; the
        /// InternalisedDefinition getter and setter both go through it.
        /// </summary>
        protected static string DefinitionItemName = "Internalisedefinition";
        protected static string RemoteDefinitionLocationItemName = "RemoteDefinitionLocation";
        /// <summary>
        /// Shared by both round-trip helpers; once 10,000 ms pass, the wait is cancelled and the
        /// helper returns false.
        /// </summary>
        private static int TimeoutMilliseconds = 10_000;

        public override Guid ComponentGuid =>
          new Guid("c69bb52c-88ba-4640-b69f-188d111029e8");

        public byte[] InternalisedDefinition
        {
            get
            {
                // Returns null when the item is absent, so GetByteArray is only called for a name
                // that exists.
                if (! base.ItemExists(
                      GH_ReaderWriterForHops.DefinitionItemName))
                    return (byte[])null;
                return base.GetByteArray(
                  GH_ReaderWriterForHops.DefinitionItemName);
            }
            set
            {
                this.SetByteArray(GH_ReaderWriterForHops.DefinitionItemName, value);
            }
        }

        public string RemoteDefinitionLocation
        {
            get
            {
                // Same pattern as InternalisedDefinition: null when the component wrote no
                // location item.
                if (!this.ItemExists(
                      GH_ReaderWriterForHops.RemoteDefinitionLocationItemName))
                    return (string)null;
                return this.GetString(
                  GH_ReaderWriterForHops.RemoteDefinitionLocationItemName);
            }
            set
            {
                this.SetString(
                  GH_ReaderWriterForHops.RemoteDefinitionLocationItemName, value);
            }
        }

        public bool CacheResultsOnServer => this.GetBoolean("CacheSolveResults");

        public bool CacheResultsInMemory => this.GetBoolean("CacheResultsInMemory");

        /// <summary>
        /// Inverted: true when the stored "SynchronousSolve" flag is false.
        /// </summary>
        public bool Asynchronous => !this.GetBoolean("SynchronousSolve");

        public bool ShowEnabledInput => this.GetBoolean("ShowInput_Enabled");

        public bool ShowPathInput => this.GetBoolean("ShowInput_Path");

        public bool Optional => this.GetBoolean("Optional");

        /// <summary>
        /// Index -1 is the default for top-level and name-only chunks; the indexed CreateChunk
        /// overload passes its chunk index through.
        /// </summary>
        public GH_ReaderWriterForHops(Shared.IFileLogger logger, int index = -1) : base(logger, index)
        {
        }

        public override GH_IO.Serialization.GH_IWriter CreateChunk(
          string chunk_name)
        {
            GH_ReaderWriterForHops readerWriterForHops = new GH_ReaderWriterForHops(this.logger);
            // A second chunk with the same name replaces the first in chunksByName.
            this.chunksByName[chunk_name] = (GH_ReaderWriterBase)readerWriterForHops;
            return (GH_IO.Serialization.GH_IWriter)readerWriterForHops;
        }

        public override GH_IO.Serialization.GH_IWriter CreateChunk(
          string chunk_name,
          int chunk_index)
        {
            GH_ReaderWriterForHops readerWriterForHops = new GH_ReaderWriterForHops(this.logger, chunk_index);
            // The inner dictionary is created the first time a name is used; reusing a name with
            // the same index replaces that entry.
            if (!this.chunksByNameAndIndex.ContainsKey(chunk_name))
                this.chunksByNameAndIndex.Add(chunk_name, new Dictionary<int, GH_ReaderWriterBase>());
            this.chunksByNameAndIndex[chunk_name][chunk_index] = (GH_ReaderWriterBase)readerWriterForHops;
            return (GH_IO.Serialization.GH_IWriter)readerWriterForHops;
        }

        public static bool ChangeRemoteDefinitionLocation(
          Grasshopper.Kernel.IGH_DocumentObject hopsObj,
          string newRemoteDefinitionLocation,
          out string error,
          Shared.IFileLogger logger)
        {
            error = (string)null;
            // An empty location returns false with error still null; only an exception from the
            // round trip sets error.
            if (string.IsNullOrEmpty(newRemoteDefinitionLocation))
                return false;
            Grasshopper.Kernel.GH_Component hopsComponent = (Grasshopper.Kernel.GH_Component)hopsObj;
            try
            {
                return GH_ReaderWriterForHops.CallWriteReadForRemoteDefinitionLocationWithTimeout(hopsComponent, logger, newRemoteDefinitionLocation);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static bool ChangeInternalDefinition(
          Grasshopper.Kernel.IGH_DocumentObject hopsObj,
          Grasshopper.Kernel.GH_Document hostDoc,
          Grasshopper.Kernel.GH_Document newInternalDoc,
          out string error,
          Shared.IFileLogger logger)
        {
            error = null;
            // Objects that are not components are rejected with false and a null error.
            if (!(hopsObj is Grasshopper.Kernel.GH_Component))
                return false;
            Grasshopper.Kernel.GH_Component hopsComponent = (Grasshopper.Kernel.GH_Component)hopsObj;
            try
            {
                // Stays locked through the swap; the failed-write path, the success path and the
                // catch each unlock it again.
                hopsComponent.Locked = true;
                List<PointF> prevInputPivots = new List<PointF>();
                List<RectangleF> prevInputBounds = new List<RectangleF>();
                List<PointF> prevOutputPivots = new List<PointF>();
                List<RectangleF> prevOutputBounds = new List<RectangleF>();
                List<List<Grasshopper.Kernel.IGH_Param>> prevInputSources = new List<List<Grasshopper.Kernel.IGH_Param>>();
                // compSources maps a downstream component to an input index, then a source slot,
                // then a list of Hops output indices, in the key order passed to Upsert;
                // paramSources does the same for standalone parameters without the input level.
                Dictionary<Grasshopper.Kernel.GH_Component, Dictionary<int, Dictionary<int, List<int>>>> compSources = new Dictionary<Grasshopper.Kernel.GH_Component, Dictionary<int, Dictionary<int, List<int>>>>();
                Dictionary<Grasshopper.Kernel.IGH_Param, Dictionary<int, List<int>>> paramSources = new Dictionary<Grasshopper.Kernel.IGH_Param, Dictionary<int, List<int>>>();
                // Stays null when the component has no outputs; it is only read below when
                // compSources or paramSources has entries, which can only be filled when outputs
                // existed.
                var prevOutputSources = (List<Grasshopper.Kernel.IGH_Param>)null;
                // With no host document nothing is captured, so after the round trip only the
                // wiring and layout steps that have saved data take effect.
                if (hostDoc != null)
                {
                    int? count = hopsComponent.Params?.Input?.Count;
                    // A null count compares as false, so a component with no Params or Input list
                    // is skipped.
                    if (count > 0)
                    {
                        for (int index = 0; index < hopsComponent.Params.Input.Count; ++index)
                        {
                            prevInputPivots.Add(hopsComponent.Params.Input[index].Attributes.Pivot);
                            prevInputBounds.Add(hopsComponent.Params.Input[index].Attributes.Bounds);
                            // ToList takes a snapshot so that the later RemoveAllSources on the
                            // new inputs cannot empty the saved lists.
                            prevInputSources.Add(hopsComponent.Params.Input[index].Sources.ToList<Grasshopper.Kernel.IGH_Param>());
                        }
                    }
                    count = hopsComponent.Params?.Output?.Count;
                    if (count.GetValueOrDefault() > 0)
                    {
                        // A reference to the current output list, not a copy; later it is used
                        // only to match old outputs by InstanceGuid.
                        prevOutputSources = (List<Grasshopper.Kernel.IGH_Param>)hopsComponent.Params.Output;
                        // These queries are lazy, so each output index re-scans the document's
                        // current objects.
                        IEnumerable<Grasshopper.Kernel.GH_Component> gh_Components = hostDoc.Objects.Where<Grasshopper.Kernel.IGH_DocumentObject>(o => o is Grasshopper.Kernel.GH_Component && (o as Grasshopper.Kernel.GH_Component).Params.Input?.Count > 0).Cast<Grasshopper.Kernel.GH_Component>();
                        IEnumerable<Grasshopper.Kernel.IGH_Param> source = hostDoc.Objects.Where<Grasshopper.Kernel.IGH_DocumentObject>(o => o is Grasshopper.Kernel.IGH_Param && (o as Grasshopper.Kernel.IGH_Param)?.Sources?.Count > 0).Cast<Grasshopper.Kernel.IGH_Param>();
                        for (int index = 0; index < hopsComponent.Params.Output.Count; ++index)
                        {
                            prevOutputPivots.Add(hopsComponent.Params.Output[index].Attributes.Pivot);
                            prevOutputBounds.Add(hopsComponent.Params.Output[index].Attributes.Bounds);
                            Guid hopsOutputGuid = hopsComponent.Params.Output[index].InstanceGuid;
                            // For example, if output 1 feeds input 2 of component C, C is visited
                            // when index is 1 and input 2 is recorded against output 1.
                            foreach (var c in gh_Components.Where(o => o.Params.Input.Any(pi => pi.Sources.Any(pis => pis.InstanceGuid == hopsOutputGuid))))
                            {
                                for (int i = 0; i < c.Params.Input.Count; ++i)
                                {
                                    IList<Grasshopper.Kernel.IGH_Param> sources = c.Params.Input[i].Sources;
                                    if (sources != null && sources.Any(s => s.InstanceGuid == hopsOutputGuid))
                                    {
                                        // Every source slot of a matching input is recorded
                                        // against this output index; an input with three sources
                                        // records slots 0, 1 and 2.
                                        for (int key = 0; key < c.Params.Input[i].Sources.Count; ++key)
                                            compSources.Upsert<Grasshopper.Kernel.GH_Component, int, int, int>(c, i, key, index);
                                    }
                                }
                            }
                            foreach (var param in source.Where(o => o.Sources.Any(pis => pis.InstanceGuid == hopsOutputGuid)))
                            {
                                for (int key = 0; key < param.Sources.Count; ++key)
                                    paramSources.Upsert<Grasshopper.Kernel.IGH_Param, int, int>(param, key, index);
                            }
                        }
                    }
                }
                FileLogger logger1 = logger as FileLogger;
                // The path is cloned before StopLogging so that logging can restart on the same
                // file; if logger is not a FileLogger, logger1 is null and the resulting exception
                // lands in the catch below.
                string filePath = (string)logger1.FilePath.Clone();
                logger1.StopLogging();
                // Logging is stopped only around the round trip and is restarted before its result
                // is checked.
                bool written = GH_ReaderWriterForHops.CallWriteReadForInternalDefinitionWithTimeout(hopsComponent, logger, newInternalDoc);
                logger1.RestartLogging(filePath);
                if (!written)
                {
                    hopsComponent.Locked = false;
                    error = "Unable to write the new definition into the Hops component";
                    return false;
                }
                // After Read, the component's parameters may be new objects, so links are rebuilt
                // against the document's current contents.
                IEnumerable<Grasshopper.Kernel.GH_Component> gh_Components1 = hostDoc?.Objects?.Where<Grasshopper.Kernel.IGH_DocumentObject>(o => o is Grasshopper.Kernel.GH_Component).Cast<Grasshopper.Kernel.GH_Component>();
                IEnumerable<Grasshopper.Kernel.IGH_Param> source1 = hostDoc?.Objects?.Where<Grasshopper.Kernel.IGH_DocumentObject>(o => o is Grasshopper.Kernel.IGH_Param).Cast<Grasshopper.Kernel.IGH_Param>();
                // Accumulates GUIDs of objects still in the document, so that links to objects
                // that have gone are dropped instead of re-added.
                IEnumerable<Guid> source2 = new List<Guid>();
                if (source1 != null && source1.Any<Grasshopper.Kernel.IGH_Param>())
                    source2 = source2.Concat<Guid>(source1.Select<Grasshopper.Kernel.IGH_Param, Guid>( p => p.InstanceGuid));
                if (prevInputSources.Any<List<Grasshopper.Kernel.IGH_Param>>())
                {
                    if (gh_Components1 != null && gh_Components1.Any<Grasshopper.Kernel.GH_Component>())
                        source2 = source2.Concat<Guid>(gh_Components1.SelectMany(p => p.Params.Output.Select(o => o.InstanceGuid)));
                    // Bounded by both counts: with 4 saved inputs and 3 new ones, only the first 3
                    // are rewired, and any extra new inputs keep no sources.
                    for (int index = 0; index < prevInputSources.Count && index < hopsComponent.Params.Input.Count; ++index)
                    {
                        hopsComponent.Params.Input[index].RemoveAllSources();
                        foreach (Grasshopper.Kernel.IGH_Param igh_Param in prevInputSources[index])
                        {
                            // A previous source is re-added only if its GUID is a standalone
                            // parameter or a component output still in the document.
                            if (source2.Contains(igh_Param.InstanceGuid))
                                hopsComponent.Params.Input[index].AddSource(igh_Param);
                        }
                    }
                }
                if (compSources != null && compSources.Any<KeyValuePair<Grasshopper.Kernel.GH_Component, Dictionary<int, Dictionary<int, List<int>>>>>() || paramSources != null && paramSources.Any<KeyValuePair<Grasshopper.Kernel.IGH_Param, Dictionary<int, List<int>>>>())
                {
                    // Input GUIDs are added so that the check before AddSource can confirm the
                    // downstream input still exists.
                    if (gh_Components1 != null && gh_Components1.Any<Grasshopper.Kernel.GH_Component>())
                        source2 = source2.Concat<Guid>(gh_Components1.SelectMany( p => p.Params.Input.Select(o => o.InstanceGuid)));
                }
                if (compSources != null && compSources.Any<KeyValuePair<Grasshopper.Kernel.GH_Component, Dictionary<int, Dictionary<int, List<int>>>>>())
                {
                    foreach (Grasshopper.Kernel.GH_Component key1 in compSources.Keys)
                    {
                        foreach (int key2 in compSources[key1].Keys)
                        {
                            // Links to the old Hops outputs are found by GUID against the saved
                            // output list; ToList materialises them before removal so the source
                            // list is not changed while it is being enumerated.
                            foreach (var a in key1.Params.Input[key2].Sources.Where(s => prevOutputSources.Any(pos => pos.InstanceGuid == s.InstanceGuid)).ToList())
                                key1.Params.Input[key2].RemoveSource(a);
                            foreach (int key3 in compSources[key1][key2].Keys)
                            {
                                foreach (int index in compSources[key1][key2][key3])
                                {
                                    // Recorded output indices past the new output count are
                                    // dropped; for example, index 3 is ignored when the new
                                    // definition yields 2 outputs.
                                    if (source2.Contains(key1.Params.Input[key2].InstanceGuid) && index < hopsComponent.Params.Output.Count)
                                        key1.Params.Input[key2].AddSource(hopsComponent.Params.Output[index]);
                                }
                            }
                        }
                    }
                }
                if (paramSources != null && paramSources.Any<KeyValuePair<Grasshopper.Kernel.IGH_Param, Dictionary<int, List<int>>>>())
                {
                    foreach (var param1 in paramSources.Keys)
                    {
                        foreach (var param2 in param1.Sources.Where(s => prevOutputSources.Any(pos => pos.InstanceGuid == s.InstanceGuid)).ToList())
                            param1.RemoveSource(param2);
                        foreach (int key1 in paramSources[param1].Keys)
                        {
                            // Same bound as for components: indices beyond the new output count
                            // are skipped.
                            foreach (int index in paramSources[param1][key1].Where(i => i < hopsComponent.Params.Output.Count))
                                param1.AddSource((Grasshopper.Kernel.IGH_Param)hopsComponent.Params.Output[index]);
                        }
                    }
                }
                // Pivots and bounds are restored by position only, so a parameter that moved to
                // another index takes the old layout of that slot.
                if (prevInputPivots != null && prevInputPivots.Any<PointF>())
                {
                    for (int index = 0; index < prevInputPivots.Count && index < hopsComponent.Params.Input.Count; ++index)
                        hopsComponent.Params.Input[index].Attributes.Pivot = prevInputPivots[index];
                }
                if (prevInputBounds != null && prevInputBounds.Any<RectangleF>())
                {
                    for (int index = 0; index < prevInputBounds.Count && index < hopsComponent.Params.Input.Count; ++index)
                        hopsComponent.Params.Input[index].Attributes.Bounds = prevInputBounds[index];
                }
                if (prevOutputPivots != null && prevOutputPivots.Any<PointF>())
                {
                    for (int index = 0; index < prevOutputPivots.Count && index < hopsComponent.Params.Output.Count; ++index)
                        hopsComponent.Params.Output[index].Attributes.Pivot = prevOutputPivots[index];
                }
                if (prevOutputBounds != null && prevOutputBounds.Any<RectangleF>())
                {
                    for (int index = 0; index < prevOutputBounds.Count && index < hopsComponent.Params.Output.Count; ++index)
                        hopsComponent.Params.Output[index].Attributes.Bounds = prevOutputBounds[index];
                }
                // Reached only after a successful round trip; error is null on success.
                hopsComponent.Locked = false;
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                hopsComponent.Locked = false;
                // Restarts logging in case the exception came while it was stopped; if it came
                // after the restart, logging is restarted a second time.
                if (logger is FileLogger fileLogger) fileLogger.RestartLogging(fileLogger.FilePath);
                error = ex.Message;
                return false;
            }
        }
        
        public static bool CallWriteReadForInternalDefinitionWithTimeout(
          Grasshopper.Kernel.GH_Component hopsComponent,
          Shared.IFileLogger logger,
          Grasshopper.Kernel.GH_Document newInternalDoc)
        {
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
            {
                cancellationTokenSource.CancelAfter(GH_ReaderWriterForHops.TimeoutMilliseconds);
                // The delegate writes, patches and reads the component on a pool thread, and the
                // caller blocks until it finishes or the token fires.
                return GH_ReaderWriterForHops.RunWithTimeout((Func<bool>)(() =>
                {
                    GH_ReaderWriterForHops readerWriterForHops = new GH_ReaderWriterForHops(logger);
                    // Write fills the reader/writer with the component's full current state, so
                    // after the overwrite Read reloads everything with only that one item changed.
                    if (!hopsComponent.Write((GH_IO.Serialization.GH_IWriter)readerWriterForHops))
                        return false;
                    // With a null document the state is read back unchanged; the bytes are
                    // produced with HopsParamsGuidsAction.Unchanged.
                    if (newInternalDoc != null)
                        readerWriterForHops.InternalisedDefinition = newInternalDoc.ToByteArray(Extensions.HopsParamsGuidsAction.Unchanged, logger);
                    return hopsComponent.Read((GH_IO.Serialization.GH_IReader)readerWriterForHops);
                }), cancellationTokenSource.Token);
            }
        }

        public static bool CallWriteReadForRemoteDefinitionLocationWithTimeout(Grasshopper.Kernel.GH_Component hopsComponent, Shared.IFileLogger logger, string newRemoteDefinitionLocation)
        {
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
            {
                cancellationTokenSource.CancelAfter(GH_ReaderWriterForHops.TimeoutMilliseconds);
                return RunWithTimeout(() =>
                {
                    GH_ReaderWriterForHops readerWriterForHops = new GH_ReaderWriterForHops(logger);
                    if (!hopsComponent.Write((GH_IO.Serialization.GH_IWriter)readerWriterForHops))
                        return false;
                    // An empty location leaves the written value in place, so the round trip
                    // reloads the current location.
                    if (!string.IsNullOrEmpty(newRemoteDefinitionLocation))
                        readerWriterForHops.RemoteDefinitionLocation = newRemoteDefinitionLocation;
                    return hopsComponent.Read((GH_IO.Serialization.GH_IReader)readerWriterForHops);
                }, cancellationTokenSource.Token);
            }
        }

        public static bool RunWithTimeout(Func<bool> method, CancellationToken token)
        {
            try
            {
                // The token passed to Task.Run only prevents the start if it is already cancelled;
                // once running, the delegate continues to its end even after the wait is
                // cancelled.
                Task<bool> task = Task.Run<bool>(() => method.Invoke(), token);
                // With -1 the wait has no limit of its own; it returns true when the task
                // completes and throws OperationCanceledException when the token fires, which is
                // how the ten-second limit takes effect.
                if (task.Wait(-1, token))
                    return task.Result;
                return false;
            }
            catch (OperationCanceledException ex)
            {
                // Only cancellation is turned into false; an exception thrown inside the delegate
                // surfaces through task.Result and reaches the caller's catch.
                return false;
            }
        }
    }
}
