// Plain stand-in of the host's clusters, groups, script parameters, data trees and goo types for building and
// running the plug-in here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GH_IO.Serialization;
using GH_IO.Types;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>
    /// Imitates the host's cluster, group, data-tree, goo and script-variable classes closely
    /// enough to write and read documents. A cluster owns an inner document and builds one param
    /// per hook found there: hooks are sorted by pivot Y, and hooks with sources become outputs. It
    /// stores that document, its file path and an MD5 hash of the file, so Synchronisation can
    /// compare the file on disk against the hash. A group's attributes union the bounds of members
    /// looked up through the group's document. Script variables round-trip a type hint by its full
    /// type name and their persistent data item by item, rebuilding each goo through reflection
    /// from its stored type, path and Codec-encoded value.
    /// </summary>
    public enum GH_Synchronisation { NotReferenced, UpToDate, OutOfDate, MissingReference }

    public class GH_ClusterAttributes : IGH_Attributes
    {
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
        public void ExpireLayout() { }
        public void PerformLayout() => Bounds = GH_Attributes.Layout(Pivot, Bounds);
    }

    /// <summary>A cluster's way in or out. Inside a cluster document, a hook with sources is an output, one without is an input.</summary>
    public class GH_ClusterHook : GH_Param<IGH_Goo>
    {
        public override Guid ComponentGuid => new Guid("a5386da1-4b59-4c50-84b0-c8d684605c98");
    }

    /// <summary>A group: its members' ids; its bounds, once it is in a document and has members, enclose theirs.</summary>
    public class GH_Group : GH_DocumentObject
    {
        class GroupAttributes : GH_Attributes
        {
            public GH_Group Group;
            public override RectangleF Bounds
            {
                get
                {
                    var members = Group.ObjectIDs.Select(id => Group.doc?.FindObject(id, true)).Where(o => o != null && o != Group && o.Attributes != null).ToList();
                    if (members.Count == 0) return base.Bounds;
                    var b = members.Select(o => o.Attributes.Bounds).Aggregate(RectangleF.Union);
                    b.Inflate(5, 5);
                    return b;
                }
                set => base.Bounds = value;
            }
        }

        public GH_Group() { Name = "Group"; NickName = ""; }

        public override Guid ComponentGuid => new Guid("90e40152-122a-4aae-a011-2b7c62c68d91");
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

        public override void CreateAttributes() => Attributes = new GroupAttributes { Group = this };
        public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
        public void RemoveObject(Guid id) => ObjectIDs.Remove(id);
        public void ExpireCaches() { }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetDrawingColor("Colour", Colour);
            writer.SetInt32("ID_Count", ObjectIDs.Count);
            for (int i = 0; i < ObjectIDs.Count; i++) writer.SetGuid("ID", i, ObjectIDs[i]);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Colour = reader.GetDrawingColor("Colour");
            ObjectIDs.Clear();
            for (int i = 0; i < reader.GetInt32("ID_Count"); i++) ObjectIDs.Add(reader.GetGuid("ID", i));
            return true;
        }
    }

    /// <summary>
    /// A cluster holds its inner document (the same instance it was created from; its Owner is the cluster) and,
    /// when made from a file, that file's path. Its params are made from the hooks of the inner document (ordered by
    /// pivot Y). Write adds to the component's items: "ClusterDocument" (the inner document as a binary archive with it
    /// appended as "Definition"), "FilePath"/"FileHash" when file-referenced, and a "ParamMap" chunk (Count, indexed
    /// Key = outer param id, Value = inner hook id).
    /// </summary>
    public class GH_Cluster : GH_Component
    {
        GH_Document document;
        string fileHash;

        public GH_Cluster()
        {
            Name = NickName = "Cluster";
            Description = "Contains a cluster of Grasshopper components";
        }

        public override Guid ComponentGuid => new Guid("49860752-7845-4e43-b2e3-2ff609fdc894");
        public string FilePath { get; private set; }

        public Guid DocumentId
        {
            get => document?.DocumentID ?? Guid.Empty;
            set { if (document != null) document.DocumentID = value; }
        }

        public GH_Synchronisation Synchronisation =>
            string.IsNullOrEmpty(FilePath) ? GH_Synchronisation.NotReferenced
            : !File.Exists(FilePath) ? GH_Synchronisation.MissingReference
            : Hash(FilePath) == fileHash ? GH_Synchronisation.UpToDate : GH_Synchronisation.OutOfDate;

        static string Hash(string path)
        {
            using var md5 = MD5.Create();
            return Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(path)));
        }

        public override void CreateAttributes() => Attributes = new GH_ClusterAttributes();

        /// <summary>
        /// The password argument is ignored in this stub and the inner document is always returned,
        /// whereas Grasshopper hands out a password-protected cluster's document only when the
        /// password matches.
        /// </summary>
        public GH_Document Document(string password) => document;

        void SetDocument(GH_Document doc)
        {
            if (document != null && document.Owner == this) document.Owner = null;
            document = doc;
            if (doc != null) doc.Owner = this;
        }

        public void CreateFromDocument(GH_Document doc)
        {
            SetDocument(doc);
            FilePath = fileHash = null;
            foreach (var p in Params.Input.ToList()) Params.UnregisterInputParameter(p);
            foreach (var p in Params.Output.ToList()) Params.UnregisterOutputParameter(p);
            foreach (var h in Hooks())
            {
                var p = new GH_ClusterHook { Name = h.Name, NickName = h.NickName, Description = h.Description };
                if (h.Sources.Count > 0) Params.RegisterOutputParam(p); else Params.RegisterInputParam(p);
            }
        }

        public bool CreateFromFilePath(string path)
        {
            var io = new GH_DocumentIO();
            if (!io.Open(path)) return false;
            io.Document.FilePath = null;
            CreateFromDocument(io.Document);
            FilePath = path;
            fileHash = Hash(path);
            return true;
        }

        public bool WriteGhClusterFile(string path)
        {
            if (document == null) return false;
            File.WriteAllBytes(path, GH_DocumentIO.ToBytes(document));
            if (path == FilePath) fileHash = Hash(path);
            return true;
        }

        public void EditClusterAsSeparateDocument()
        {
            if (document == null) return;
            Instances.DocumentServer.AddDocument(document);
            if (Instances.ActiveCanvas != null) Instances.ActiveCanvas.Document = document;
        }

        // Internalises a file-referenced cluster; the plug-in invokes it by name through reflection (Hierarchy/Extensions.cs:274).
        void MenuDereferenceClicked(object sender, EventArgs e) => FilePath = fileHash = null;

        List<GH_ClusterHook> Hooks() => document?.Objects.OfType<GH_ClusterHook>().OrderBy(h => h.Attributes.Pivot.Y).ToList() ?? new List<GH_ClusterHook>();

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (document != null) writer.SetByteArray("ClusterDocument", GH_DocumentIO.ToBytes(document));
            if (FilePath != null) writer.SetString("FilePath", FilePath);
            if (fileHash != null) writer.SetString("FileHash", fileHash);
            var hooks = Hooks();
            var ins = hooks.Where(h => h.Sources.Count == 0).ToList();
            var outs = hooks.Except(ins).ToList();
            var pairs = Params.Input.Select((p, i) => (p, i < ins.Count ? ins[i].InstanceGuid : Guid.Empty))
                .Concat(Params.Output.Select((p, i) => (p, i < outs.Count ? outs[i].InstanceGuid : Guid.Empty))).ToList();
            var map = writer.CreateChunk("ParamMap");
            map.SetInt32("Count", pairs.Count);
            for (int k = 0; k < pairs.Count; k++)
            {
                map.SetGuid("Key", k, pairs[k].p.InstanceGuid);
                map.SetGuid("Value", k, pairs[k].Item2);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            SetDocument(reader.ItemExists("ClusterDocument") ? GH_DocumentIO.FromBytes(reader.GetByteArray("ClusterDocument")) : null);
            FilePath = reader.ItemExists("FilePath") ? reader.GetString("FilePath") : null;
            fileHash = reader.ItemExists("FileHash") ? reader.GetString("FileHash") : null;
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo(T value) { Value = value; }
        public T Value { get; set; }
        public virtual bool IsValid => Value != null;
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class GH_Number : GH_Goo<double> { public GH_Number(double number) : base(number) { } }
    public class GH_Integer : GH_Goo<int> { public GH_Integer(int number) : base(number) { } }
    public class GH_String : GH_Goo<string> { public GH_String(string text) : base(text) { } }
    public class GH_Boolean : GH_Goo<bool> { public GH_Boolean(bool value) : base(value) { } }
    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour(Color colour) : base(colour) { }
        public override string ToString() => ColorTranslator.ToHtml(Color.FromArgb(Value.ToArgb()));
    }
    public class GH_Guid : GH_Goo<Guid> { public GH_Guid(Guid id) : base(id) { } }
    public class GH_ObjectWrapper : GH_Goo<object> { public GH_ObjectWrapper(object value) : base(value) { } }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        readonly int[] indices;
        public GH_Path(int index) : this(new[] { index }) { }
        GH_Path(int[] indices) { this.indices = indices; }

        public override string ToString() => "{" + string.Join(";", indices) + "}";
        public override bool Equals(object obj) => obj is GH_Path p && p.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
        internal static GH_Path Parse(string s) => new GH_Path(s.Trim('{', '}').Split(';').Select(int.Parse).ToArray());
    }

    /// <summary>A data tree: items in branches keyed by path, in the order the paths were first used.</summary>
    public class GH_Structure<T> : IEnumerable<T> where T : IGH_Goo
    {
        readonly List<GH_Path> paths = new List<GH_Path>();
        readonly List<List<T>> branches = new List<List<T>>();

        public IList<GH_Path> Paths => paths.AsReadOnly();
        public bool IsEmpty => branches.All(b => b.Count == 0);

        public IList<T> get_Branch(GH_Path path)
        {
            int i = paths.IndexOf(path);
            return i < 0 ? null : branches[i];
        }

        public void Append(T data) => Append(data, paths.Count == 0 ? new GH_Path(0) : paths[paths.Count - 1]);

        public void Append(T data, GH_Path path)
        {
            int i = paths.IndexOf(path);
            if (i < 0) { paths.Add(path); branches.Add(new List<T>()); i = paths.Count - 1; }
            branches[i].Add(data);
        }

        public IEnumerator<T> GetEnumerator() => branches.SelectMany(b => b).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public interface IGH_TypeHint
    {
        string TypeName { get; }
    }

    /// <summary>
    /// A script component's variable. Write adds "TypeHint" (the hint's type name) and a "PersistentData" chunk
    /// (Count and, per item, indexed Path, Type, ValueType and Value).
    /// </summary>
    public class Param_ScriptVariable : GH_Param<IGH_Goo>
    {
        public override Guid ComponentGuid => new Guid("bb5f3712-f1bc-41b0-9eb2-082e8d6dbc49");
        public IGH_TypeHint TypeHint { get; set; }
        public GH_Structure<IGH_Goo> PersistentData { get; private set; } = new GH_Structure<IGH_Goo>();

        public void SetPersistentData(GH_Structure<IGH_Goo> data) => PersistentData = data ?? new GH_Structure<IGH_Goo>();

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (TypeHint != null) writer.SetString("TypeHint", TypeHint.GetType().FullName);
            var data = writer.CreateChunk("PersistentData");
            int n = 0;
            foreach (var path in PersistentData.Paths)
                foreach (var goo in PersistentData.get_Branch(path).Where(g => g != null))
                {
                    var value = Codec.Encode(goo.GetType().GetProperty("Value").GetValue(goo), out var valueType);
                    data.SetString("Path", n, path.ToString());
                    data.SetString("Type", n, goo.GetType().FullName);
                    data.SetString("ValueType", n, valueType);
                    data.SetString("Value", n++, value[0]);
                }
            data.SetInt32("Count", n);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            TypeHint = reader.ItemExists("TypeHint") && Type.GetType(reader.GetString("TypeHint")) is Type t ? (IGH_TypeHint)Activator.CreateInstance(t) : null;
            PersistentData = new GH_Structure<IGH_Goo>();
            var data = reader.FindChunk("PersistentData");
            for (int i = 0; i < (data?.GetInt32("Count") ?? 0); i++)
            {
                var value = Codec.Decode(data.GetString("ValueType", i), new[] { data.GetString("Value", i) });
                var goo = (IGH_Goo)Activator.CreateInstance(Type.GetType(data.GetString("Type", i)), value);
                PersistentData.Append(goo, GH_Path.Parse(data.GetString("Path", i)));
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters.Hints
{
    public class GH_IntegerHint_CS : IGH_TypeHint { public string TypeName => "int"; }
    public class GH_DoubleHint_CS : IGH_TypeHint { public string TypeName => "double"; }
    public class GH_StringHint_CS : IGH_TypeHint { public string TypeName => "string"; }
    public class GH_BooleanHint_CS : IGH_TypeHint { public string TypeName => "bool"; }
    public class GH_DateTimeHint : IGH_TypeHint { public string TypeName => "DateTime"; }
    public class GH_ColorHint : IGH_TypeHint { public string TypeName => "Color"; }
    public class GH_GuidHint : IGH_TypeHint { public string TypeName => "Guid"; }
    public class GH_Point3dHint : IGH_TypeHint { public string TypeName => "Point3d"; }
    public class GH_Vector3dHint : IGH_TypeHint { public string TypeName => "Vector3d"; }
    public class GH_LineHint : IGH_TypeHint { public string TypeName => "Line"; }
    public class GH_PlaneHint : IGH_TypeHint { public string TypeName => "Plane"; }
    public class GH_CircleHint : IGH_TypeHint { public string TypeName => "Circle"; }
    public class GH_CurveHint : IGH_TypeHint { public string TypeName => "Curve"; }
    public class GH_SurfaceHint : IGH_TypeHint { public string TypeName => "Surface"; }
    public class GH_MeshHint : IGH_TypeHint { public string TypeName => "Mesh"; }
    public class GH_BrepHint : IGH_TypeHint { public string TypeName => "Brep"; }
}
