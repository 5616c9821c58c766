// Plain stand-in of the host's Grasshopper.Kernel for building and running the plug-in here: documents hold
// their objects (components, params, clusters, groups) and write/read them through GH_IO archives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Imitates the Grasshopper kernel types that the plug-in builds against: document objects,
    /// params wired through Sources and Recipients, components that hold params, and GH_Document,
    /// which owns them and writes or reads them through GH_IO archives. When a document is read,
    /// GH_ComponentServer re-creates each object from its ComponentGuid by scanning the loaded
    /// assemblies, and each object then reads its own "Container" chunk. Param source ids stay
    /// pending until ResolveSources, run by Read and by AddObject, finds the matching params in the
    /// same document. A wire is therefore restored only once both of its ends are in that document.
    /// GH_DocumentIO turns documents into binary or XML files, and GH_DocumentServer tracks the
    /// open ones.
    /// </summary>
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_DataMapping { None, Flatten, Graft }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual string Version => GetType().Assembly.GetName().Version.ToString();
        public virtual Guid Id => Guid.Empty;
        public virtual string Description => "";
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual Bitmap Icon => null;
    }

    public class GH_ObjectChangedEventArgs : EventArgs { }
    public class GH_AttributesChangedEventArgs : EventArgs { }
    public class GH_SolutionExpiredEventArgs : EventArgs { }
    public class GH_DisplayExpiredEventArgs : EventArgs { }
    public delegate void ObjectChangedEventHandler(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e);
    public delegate void AttributesChangedEventHandler(IGH_DocumentObject sender, GH_AttributesChangedEventArgs e);
    public delegate void SolutionExpiredEventHandler(IGH_DocumentObject sender, GH_SolutionExpiredEventArgs e);
    public delegate void DisplayExpiredEventHandler(IGH_DocumentObject sender, GH_DisplayExpiredEventArgs e);

    public interface IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        void NewInstanceGuid();
        void NewInstanceGuid(Guid id);
    }

    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
    }

    /// <summary>Layout here is plain: PerformLayout puts the bounds at the pivot (100 x 40 when they have no size yet).</summary>
    class GH_Attributes : IGH_Attributes
    {
        public virtual RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// ExpireLayout does nothing in this stub. In Grasshopper it marks the attributes so that
        /// their layout is recomputed before the next redraw.
        /// </summary>
        public void ExpireLayout() { }
        public void PerformLayout() => Bounds = Layout(Pivot, Bounds);
        internal static RectangleF Layout(PointF pivot, RectangleF b) => new RectangleF(pivot, b.Size.IsEmpty ? new SizeF(100, 40) : b.Size);
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
        void ExpireSolution(bool recompute);
        event ObjectChangedEventHandler ObjectChanged;
    }

    /// <summary>
    /// Base of all document objects. Write/Read lay out: InstanceGuid, Name, NickName, Description and an "Attributes"
    /// chunk (Pivot, Bounds). Changing Name/NickName/Description raises ObjectChanged; CreateAttributes raises AttributesChanged;
    /// ExpireSolution raises SolutionExpired and DisplayExpired (there is no solver here).
    /// </summary>
    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        string name, nickName, description = "";
        IGH_Attributes attributes;
        internal GH_Document doc;

        protected GH_DocumentObject() { name = nickName = GetType().Name; CreateAttributes(); }

        public abstract Guid ComponentGuid { get; }
        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public string Name { get => name; set => Change(ref name, value); }
        public string NickName { get => nickName; set => Change(ref nickName, value); }
        public string Description { get => description; set => Change(ref description, value); }

        public IGH_Attributes Attributes
        {
            get => attributes;
            protected set { attributes = value; AttributesChanged?.Invoke(this, new GH_AttributesChangedEventArgs()); }
        }

        public event ObjectChangedEventHandler ObjectChanged;
        public event AttributesChangedEventHandler AttributesChanged;
        public event SolutionExpiredEventHandler SolutionExpired;
        public event DisplayExpiredEventHandler DisplayExpired;

        void Change(ref string field, string value)
        {
            if (field == value) return;
            field = value;
            ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs());
        }

        public void NewInstanceGuid() => NewInstanceGuid(Guid.NewGuid());
        public void NewInstanceGuid(Guid id) => InstanceGuid = id;
        public virtual void CreateAttributes() => Attributes = new GH_Attributes();

        /// <summary>
        /// The recompute argument is ignored in this stub, which only raises the two events. In
        /// Grasshopper, passing true also makes the owning document schedule a new solution.
        /// </summary>
        public virtual void ExpireSolution(bool recompute)
        {
            SolutionExpired?.Invoke(this, new GH_SolutionExpiredEventArgs());
            DisplayExpired?.Invoke(this, new GH_DisplayExpiredEventArgs());
        }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("Description", Description);
            var a = writer.CreateChunk("Attributes");
            a.SetDrawingPointF("Pivot", Attributes.Pivot);
            a.SetDrawingRectangleF("Bounds", Attributes.Bounds);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            InstanceGuid = reader.GetGuid("InstanceGuid");
            name = reader.GetString("Name");
            nickName = reader.GetString("NickName");
            description = reader.ItemExists("Description") ? reader.GetString("Description") : "";
            var a = reader.FindChunk("Attributes");
            if (a != null)
            {
                if (Attributes == null) CreateAttributes();
                Attributes.Pivot = a.GetDrawingPointF("Pivot");
                Attributes.Bounds = a.GetDrawingRectangleF("Bounds");
            }
            return true;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        public bool Locked { get; set; }
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; set; }
        GH_DataMapping DataMapping { get; set; }
        bool Reverse { get; set; }
        bool Simplify { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
    }

    /// <summary>Sources read from an archive are kept as ids until the document that holds the param can find them.</summary>
    interface IPendingSources
    {
        void Resolve(Func<Guid, IGH_Param> find);
    }

    /// <summary>
    /// A parameter. Wires: AddSource also adds this param to the source's Recipients. Write/Read add Access, DataMapping,
    /// Reverse, Simplify, SourceCount and the indexed "Source" ids.
    /// </summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IPendingSources where T : IGH_Goo
    {
        readonly List<IGH_Param> sources = new List<IGH_Param>(), recipients = new List<IGH_Param>();
        List<Guid> pending;

        public GH_ParamAccess Access { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public bool Reverse { get; set; }
        public bool Simplify { get; set; }
        public IList<IGH_Param> Sources => sources;
        public IList<IGH_Param> Recipients => recipients;

        public void AddSource(IGH_Param source)
        {
            if (source == null || sources.Contains(source)) return;
            sources.Add(source);
            source.Recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (sources.Remove(source)) source.Recipients.Remove(this);
        }

        public void RemoveAllSources()
        {
            foreach (var s in sources.ToList()) RemoveSource(s);
            pending = null;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Access", (int)Access);
            writer.SetInt32("DataMapping", (int)DataMapping);
            writer.SetBoolean("Reverse", Reverse);
            writer.SetBoolean("Simplify", Simplify);
            var ids = sources.Select(s => s.InstanceGuid).Concat(pending ?? new List<Guid>()).ToList();
            writer.SetInt32("SourceCount", ids.Count);
            for (int i = 0; i < ids.Count; i++) writer.SetGuid("Source", i, ids[i]);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Access = (GH_ParamAccess)reader.GetInt32("Access");
            DataMapping = (GH_DataMapping)reader.GetInt32("DataMapping");
            Reverse = reader.GetBoolean("Reverse");
            Simplify = reader.GetBoolean("Simplify");
            var ids = Enumerable.Range(0, reader.GetInt32("SourceCount")).Where(i => reader.ItemExists("Source", i)).Select(i => reader.GetGuid("Source", i)).ToList();
            if (!ids.SequenceEqual(sources.Select(s => s.InstanceGuid)))
            {
                RemoveAllSources();
                pending = ids;
            }
            return true;
        }

        void IPendingSources.Resolve(Func<Guid, IGH_Param> find)
        {
            if (pending == null) return;
            var ids = pending;
            pending = null;
            foreach (var id in ids)
            {
                var s = find(id);
                if (s != null) AddSource(s); else (pending ??= new List<Guid>()).Add(id);
            }
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param new_param) { Input.Add(new_param); return true; }
        public bool RegisterOutputParam(IGH_Param new_param) { Output.Add(new_param); return true; }

        public bool UnregisterInputParameter(IGH_Param param)
        {
            param.RemoveAllSources();
            return Input.Remove(param);
        }

        public bool UnregisterOutputParameter(IGH_Param param)
        {
            foreach (var r in param.Recipients.ToList()) r.RemoveSource(param);
            return Output.Remove(param);
        }
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
    }

    /// <summary>
    /// A component: its params are written into a "ParameterData" chunk (InputCount/OutputCount and indexed
    /// "InputParam"/"OutputParam" chunks, each with the param's type "GUID" and the param's own items).
    /// </summary>
    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        // There is no solver here, so a component holds no computed data to clear or collect.
        public virtual void ClearData() { }
        public virtual void CollectData() { }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var data = writer.CreateChunk("ParameterData");
            WriteParams(data, "Input", Params.Input);
            WriteParams(data, "Output", Params.Output);
            return true;
        }

        static void WriteParams(GH_IWriter data, string kind, List<IGH_Param> ps)
        {
            data.SetInt32(kind + "Count", ps.Count);
            for (int i = 0; i < ps.Count; i++)
            {
                var c = data.CreateChunk(kind + "Param", i);
                c.SetGuid("GUID", ps[i].ComponentGuid);
                ps[i].Write(c);
            }
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var data = reader.FindChunk("ParameterData");
            if (data == null) return true;
            ReadParams(data, "Input", Params.Input, Params.RegisterInputParam, Params.UnregisterInputParameter);
            ReadParams(data, "Output", Params.Output, Params.RegisterOutputParam, Params.UnregisterOutputParameter);
            return true;
        }

        static void ReadParams(GH_IReader data, string kind, List<IGH_Param> ps, Func<IGH_Param, bool> add, Func<IGH_Param, bool> remove)
        {
            int n = data.GetInt32(kind + "Count");
            while (ps.Count > n) remove(ps[ps.Count - 1]);
            for (int i = 0; i < n; i++)
            {
                var c = data.FindChunk(kind + "Param", i);
                if (i >= ps.Count)
                {
                    var id = c.GetGuid("GUID");
                    add(Instances.ComponentServer.EmitObject(id) as IGH_Param ?? throw new InvalidDataException($"Unknown parameter type {id}"));
                }
                ps[i].Read(c);
            }
        }
    }

    public class GH_Revision
    {
        public DateTime DateTag { get; set; }
        public DateTime Date => DateTag;
        public string Description { get; set; }
    }

    public class GH_DocumentProperties
    {
        public DateTime DateTag { get; set; } = DateTime.Now;
        public DateTime Date => DateTag;
        public string Description { get; set; } = "";
        public string ProjectFileName { get; set; }
        public List<GH_Revision> Revisions { get; } = new List<GH_Revision>();
        public Point ViewTarget { get; set; }
        public float ZoomFactor { get; set; } = 1f;
    }

    public class GH_DocObjectEventArgs : EventArgs
    {
        internal GH_DocObjectEventArgs(IList<IGH_DocumentObject> objects) { Objects = objects; }
        public IList<IGH_DocumentObject> Objects { get; }
    }

    public class GH_DocModifiedEventArgs : EventArgs
    {
        internal GH_DocModifiedEventArgs(bool modified) { Modified = modified; }
        public bool Modified { get; }
    }

    public delegate void DocumentModifiedEventHandler(object sender, GH_DocModifiedEventArgs e);

    /// <summary>
    /// A document. Write lays out (inside the chunk it is given, e.g. "Definition"): "DefinitionProperties" (DocumentID,
    /// Date, Description, ProjectFileName, ViewTarget, ZoomFactor and a "Revisions" chunk), "GHALibraries" (indexed
    /// "Library" chunks for plug-in assemblies whose objects are used) and "DefinitionObjects" (ObjectCount and indexed
    /// "Object" chunks holding GUID, Lib, Name and a "Container" chunk written by the object itself).
    /// </summary>
    public class GH_Document : GH_ISerializable
    {
        readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();
        bool modified;

        public Guid DocumentID { get; internal set; } = Guid.NewGuid();
        public string FilePath { get; set; }
        public string DisplayName => string.IsNullOrEmpty(FilePath) ? "unnamed" : Path.GetFileNameWithoutExtension(FilePath);
        public bool RaiseEvents { get; set; } = true;
        public GH_DocumentProperties Properties { get; private set; } = new GH_DocumentProperties();
        public IGH_DocumentObject Owner { get; set; }
        public ReadOnlyCollection<IGH_DocumentObject> Objects => objects.AsReadOnly();
        public int ObjectCount => objects.Count;

        public bool IsModified
        {
            get => modified;
            set
            {
                if (modified == value) return;
                modified = value;
                if (RaiseEvents) ModifiedChanged?.Invoke(this, new GH_DocModifiedEventArgs(value));
            }
        }

        public event DocumentModifiedEventHandler ModifiedChanged;
        internal event Action<GH_Document, GH_DocObjectEventArgs> ObjectsAdded, ObjectsDeleted;

        static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject o) =>
            o is IGH_Param p ? new[] { p } : o is GH_Component c ? c.Params.Input.Concat(c.Params.Output) : Enumerable.Empty<IGH_Param>();

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (obj == null || objects.Contains(obj)) return false;
            if (obj.Attributes == null) obj.CreateAttributes();
            if (obj.Attributes.Bounds.Size.IsEmpty) obj.Attributes.PerformLayout();
            objects.Insert(index < 0 || index > objects.Count ? objects.Count : index, obj);
            if (obj is GH_DocumentObject d) d.doc = this;
            ResolveSources();
            IsModified = true;
            if (RaiseEvents) ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(new List<IGH_DocumentObject> { obj }));
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!objects.Remove(obj)) return false;
            foreach (var p in ParamsOf(obj))
            {
                p.RemoveAllSources();
                foreach (var r in p.Recipients.ToList()) r.RemoveSource(p);
            }
            if (obj is GH_DocumentObject d) d.doc = null;
            IsModified = true;
            if (RaiseEvents) ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(new List<IGH_DocumentObject> { obj }));
            return true;
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly) =>
            objects.FirstOrDefault(o => o.InstanceGuid == id) ?? (topLevelOnly ? null : objects.SelectMany(ParamsOf).FirstOrDefault(p => p.InstanceGuid == id));

        public List<IGH_DocumentObject> SelectedObjects() => objects.Where(o => o.Attributes?.Selected == true).ToList();

        public void DeselectAll()
        {
            foreach (var o in objects) if (o.Attributes != null) o.Attributes.Selected = false;
        }

        /// <summary>The file-referenced clusters of this document and of all cluster documents inside it.</summary>
        public List<GH_Cluster> GetFileClusterHierarchy() =>
            objects.OfType<GH_Cluster>().SelectMany(c => (string.IsNullOrEmpty(c.FilePath) ? new List<GH_Cluster>() : new List<GH_Cluster> { c })
                .Concat(c.Document(null)?.GetFileClusterHierarchy() ?? new List<GH_Cluster>())).ToList();

        void ResolveSources()
        {
            foreach (var p in objects.SelectMany(ParamsOf).OfType<IPendingSources>()) p.Resolve(id => FindObject(id, false) as IGH_Param);
        }

        public bool Write(GH_IWriter writer)
        {
            var p = writer.CreateChunk("DefinitionProperties");
            p.SetGuid("DocumentID", DocumentID);
            p.SetDate("Date", Properties.DateTag);
            p.SetString("Description", Properties.Description);
            if (Properties.ProjectFileName != null) p.SetString("ProjectFileName", Properties.ProjectFileName);
            p.SetDrawingPoint("ViewTarget", Properties.ViewTarget);
            p.SetSingle("ZoomFactor", Properties.ZoomFactor);
            var revisions = p.CreateChunk("Revisions");
            revisions.SetInt32("RevisionCount", Properties.Revisions.Count);
            for (int i = 0; i < Properties.Revisions.Count; i++)
            {
                var r = revisions.CreateChunk("Revision", i);
                r.SetDate("DateTag", Properties.Revisions[i].DateTag);
                r.SetString("Description", Properties.Revisions[i].Description);
            }

            var libraries = objects.Select(o => GH_ComponentServer.Library(o.GetType())).Where(l => l != null).GroupBy(l => l.Id).Select(g => g.First()).ToList();
            var libs = writer.CreateChunk("GHALibraries");
            libs.SetInt32("Count", libraries.Count);
            for (int i = 0; i < libraries.Count; i++)
            {
                var l = libs.CreateChunk("Library", i);
                l.SetGuid("Id", libraries[i].Id);
                l.SetString("Name", libraries[i].Name);
                l.SetString("Version", libraries[i].Version);
                l.SetString("AssemblyFullName", libraries[i].GetType().Assembly.FullName);
            }

            var defs = writer.CreateChunk("DefinitionObjects");
            defs.SetInt32("ObjectCount", objects.Count);
            for (int i = 0; i < objects.Count; i++)
            {
                var o = defs.CreateChunk("Object", i);
                o.SetGuid("GUID", objects[i].ComponentGuid);
                o.SetGuid("Lib", GH_ComponentServer.Library(objects[i].GetType())?.Id ?? Guid.Empty);
                o.SetString("Name", objects[i].Name);
                objects[i].Write(o.CreateChunk("Container"));
            }
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            foreach (var o in objects.OfType<GH_DocumentObject>()) o.doc = null;
            objects.Clear();
            Properties = new GH_DocumentProperties();
            var p = reader.FindChunk("DefinitionProperties");
            if (p != null)
            {
                DocumentID = p.GetGuid("DocumentID");
                Properties.DateTag = p.GetDate("Date");
                Properties.Description = p.GetString("Description");
                Properties.ProjectFileName = p.ItemExists("ProjectFileName") ? p.GetString("ProjectFileName") : null;
                Properties.ViewTarget = p.GetDrawingPoint("ViewTarget");
                Properties.ZoomFactor = p.GetSingle("ZoomFactor");
                var revisions = p.FindChunk("Revisions");
                for (int i = 0; i < (revisions?.GetInt32("RevisionCount") ?? 0); i++)
                {
                    var r = revisions.FindChunk("Revision", i);
                    Properties.Revisions.Add(new GH_Revision { DateTag = r.GetDate("DateTag"), Description = r.GetString("Description") });
                }
            }

            var defs = reader.FindChunk("DefinitionObjects");
            for (int i = 0; i < (defs?.GetInt32("ObjectCount") ?? 0); i++)
            {
                var o = defs.FindChunk("Object", i);
                if (o == null) continue;
                var obj = Instances.ComponentServer.EmitObject(o.GetGuid("GUID"));
                if (obj == null)
                {
                    reader.AddMessage($"Object '{o.GetString("Name")}' ({o.GetGuid("GUID")}) is of a type not loaded here and was skipped", GH_Message_Type.warning);
                    continue;
                }
                obj.Read(o.FindChunk("Container"));
                objects.Add(obj);
                if (obj is GH_DocumentObject d) d.doc = this;
            }
            ResolveSources();
            modified = false;
            return true;
        }
    }

    /// <summary>Opens and saves documents: a file holds an archive with the document appended as "Definition" (binary; XML for *.ghx).</summary>
    public class GH_DocumentIO
    {
        public GH_DocumentIO() { }
        public GH_DocumentIO(GH_Document document) { Document = document; }

        public GH_Document Document { get; private set; }

        static bool IsXml(string path) => path.EndsWith(".ghx", StringComparison.OrdinalIgnoreCase);

        internal static byte[] ToBytes(GH_Document document)
        {
            var archive = new GH_Archive();
            if (!archive.AppendObject(document, "Definition")) throw new InvalidDataException(archive.Messages.LastOrDefault()?.Message);
            return archive.Serialize_Binary();
        }

        internal static GH_Document FromBytes(byte[] data)
        {
            var archive = new GH_Archive();
            var document = new GH_Document();
            return archive.Deserialize_Binary(data) && archive.ExtractObject(document, "Definition") ? document : null;
        }

        public bool Open(string path)
        {
            try
            {
                GH_Document document;
                if (IsXml(path))
                {
                    var archive = new GH_Archive();
                    document = new GH_Document();
                    if (!archive.Deserialize_Xml(File.ReadAllText(path)) || !archive.ExtractObject(document, "Definition")) return false;
                }
                else if ((document = FromBytes(File.ReadAllBytes(path))) == null) return false;
                document.FilePath = path;
                Document = document;
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public bool SaveQuiet(string path)
        {
            if (Document == null) return false;
            if (IsXml(path))
            {
                var archive = new GH_Archive();
                if (!archive.AppendObject(Document, "Definition")) return false;
                File.WriteAllText(path, archive.Serialize_Xml());
            }
            else File.WriteAllBytes(path, ToBytes(Document));
            return true;
        }

        public bool Save()
        {
            if (string.IsNullOrEmpty(Document?.FilePath) || !SaveQuiet(Document.FilePath)) return false;
            Document.IsModified = false;
            return true;
        }
    }

    public delegate void DocumentAddedEventHandler(GH_DocumentServer sender, GH_Document doc);
    public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);

    /// <summary>The open documents.</summary>
    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        readonly List<GH_Document> documents = new List<GH_Document>();

        public int DocumentCount => documents.Count;
        public event DocumentAddedEventHandler DocumentAdded;
        public event DocumentRemovedEventHandler DocumentRemoved;

        public bool Contains(GH_Document doc) => documents.Contains(doc);

        public void AddDocument(GH_Document doc)
        {
            if (doc == null || documents.Contains(doc)) return;
            documents.Add(doc);
            DocumentAdded?.Invoke(this, doc);
        }

        public void RemoveDocument(GH_Document doc)
        {
            if (documents.Remove(doc)) DocumentRemoved?.Invoke(this, doc);
        }

        public IEnumerator<GH_Document> GetEnumerator() => documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IGH_ObjectProxy
    {
        string Location { get; }
    }

    /// <summary>
    /// Knows the document object types of the loaded assemblies that reference this one (found by reflection, keyed by
    /// ComponentGuid), so that documents can re-create their objects when read; and each type's plug-in library
    /// (the GH_AssemblyInfo in its assembly).
    /// </summary>
    public class GH_ComponentServer
    {
        class Proxy : IGH_ObjectProxy
        {
            public string Location { get; set; }
            public Guid Guid;
            public Type Type;
        }

        readonly List<Proxy> proxies = new List<Proxy>();
        readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
        static readonly Dictionary<Assembly, GH_AssemblyInfo> libraries = new Dictionary<Assembly, GH_AssemblyInfo>();

        public List<IGH_ObjectProxy> ObjectProxies
        {
            get { lock (proxies) { Scan(); return proxies.Cast<IGH_ObjectProxy>().ToList(); } }
        }

        static Type[] TypesOf(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            catch (Exception) { return new Type[0]; }
        }

        static bool UsesHost(Assembly asm) =>
            asm == typeof(GH_ComponentServer).Assembly || asm.GetReferencedAssemblies().Any(n => n.Name == typeof(GH_ComponentServer).Assembly.GetName().Name);

        void Scan()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || !scanned.Add(asm) || !UsesHost(asm)) continue;
                foreach (var t in TypesOf(asm))
                {
                    try
                    {
                        if (!t.IsAbstract && typeof(IGH_DocumentObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                            proxies.Add(new Proxy { Type = t, Guid = ((IGH_DocumentObject)Activator.CreateInstance(t)).ComponentGuid, Location = asm.Location });
                    }
                    catch (Exception) { }
                }
            }
        }

        internal IGH_DocumentObject EmitObject(Guid componentGuid)
        {
            Type type;
            lock (proxies)
            {
                type = proxies.FirstOrDefault(p => p.Guid == componentGuid)?.Type;
                if (type == null) { Scan(); type = proxies.FirstOrDefault(p => p.Guid == componentGuid)?.Type; }
            }
            return type == null ? null : (IGH_DocumentObject)Activator.CreateInstance(type);
        }

        internal static GH_AssemblyInfo Library(Type type)
        {
            lock (libraries)
            {
                if (!libraries.TryGetValue(type.Assembly, out var info))
                {
                    var t = TypesOf(type.Assembly).FirstOrDefault(x => !x.IsAbstract && typeof(GH_AssemblyInfo).IsAssignableFrom(x));
                    libraries[type.Assembly] = info = t == null ? null : (GH_AssemblyInfo)Activator.CreateInstance(t);
                }
                return info;
            }
        }
    }

    /// <summary>Host settings, held in memory for the session.</summary>
    public class GH_SettingsServer
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public List<string> EntryNames() { lock (values) return values.Keys.ToList(); }
        public string GetValue(string key, string @default) { lock (values) return values.TryGetValue(key, out var v) ? v : @default; }
        public void SetValue(string key, string value) { lock (values) values[key] = value; }
    }

    public static class GH_FontServer
    {
        public static Font Console { get; } = new Font(FontFamily.GenericMonospace, 8f);
    }
}
