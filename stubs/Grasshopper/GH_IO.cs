// Plain stand-in of the host's GH_IO library for building and running the plug-in here: an archive is a
// tree of named (optionally indexed) chunks holding typed items, written to its own binary and XML forms.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GH_IO.Serialization;
using GH_IO.Types;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }
}

namespace GH_IO.Types
{
    public struct GH_Point2D { public double x, y; }
    public struct GH_Point3D { public double x, y, z; }
    public struct GH_Point4D { public double x, y, z, w; }
    public struct GH_Interval1D { public double a, b; }
    public struct GH_Interval2D { public GH_Interval1D u, v; }
    public struct GH_Line { public GH_Point3D A, B; }
    public struct GH_BoundingBox { public GH_Point3D Min, Max; }
    public struct GH_Plane { public GH_Point3D Origin, XAxis, YAxis; }

    public struct GH_Version
    {
        public int major, minor, revision;
        public GH_Version(int major, int minor, int revision) { this.major = major; this.minor = minor; this.revision = revision; }
    }

    /// <summary>A named (and, with an index of 0 or more, indexed) value held by a chunk.</summary>
    public class GH_Item
    {
        internal GH_Item(string name, int index, object data) { Name = name; Index = index; InternalData = data; }

        public string Name { get; }
        public int Index { get; }
        public object InternalData { get; }
        public int _int32 => (int)InternalData;
        public string _string => (string)InternalData;
        public Guid _guid => (Guid)InternalData;

        public GH_Item(string item_name, bool item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, bool item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, byte item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, byte item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, int item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, int item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, long item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, long item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, float item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, float item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, double item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, double item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, decimal item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, decimal item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, DateTime item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, DateTime item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, Guid item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, Guid item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, string item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, string item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, byte[] item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, byte[] item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, double[] item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, double[] item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, Point item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, Point item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, PointF item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, PointF item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, Size item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, Size item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, SizeF item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, SizeF item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, Rectangle item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, Rectangle item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, RectangleF item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, RectangleF item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, Color item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, Color item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, Bitmap item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, Bitmap item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_Point2D item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_Point2D item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_Point3D item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_Point3D item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_Point4D item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_Point4D item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_Interval1D item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_Interval1D item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_Interval2D item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_Interval2D item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_Line item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_Line item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_BoundingBox item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_BoundingBox item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_Plane item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_Plane item_data) : this(item_name, item_index, (object)item_data) { }
        public GH_Item(string item_name, GH_Version item_data) : this(item_name, -1, (object)item_data) { }
        public GH_Item(string item_name, int item_index, GH_Version item_data) : this(item_name, item_index, (object)item_data) { }
    }

    /// <summary>Turns item values into text parts (and back) for the binary and XML forms; compound values have named parts.</summary>
    static class Codec
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        static string S(double d) => d.ToString("R", C);
        static string S(float f) => f.ToString("R", C);
        static readonly string[] XY = { "X", "Y" }, WH = { "W", "H" }, XYWH = { "X", "Y", "W", "H" };

        internal static string[] Names(string type) => type switch
        {
            "gh_drawing_point" or "gh_drawing_pointf" => XY,
            "gh_drawing_size" or "gh_drawing_sizef" => WH,
            "gh_drawing_rectangle" or "gh_drawing_rectanglef" => XYWH,
            _ => null
        };

        internal static string[] Encode(object v, out string type)
        {
            switch (v)
            {
                case bool b: type = "gh_bool"; return new[] { b ? "true" : "false" };
                case byte b: type = "gh_byte"; return new[] { b.ToString(C) };
                case int i: type = "gh_int32"; return new[] { i.ToString(C) };
                case long l: type = "gh_int64"; return new[] { l.ToString(C) };
                case float f: type = "gh_single"; return new[] { S(f) };
                case double d: type = "gh_double"; return new[] { S(d) };
                case decimal m: type = "gh_decimal"; return new[] { m.ToString(C) };
                case DateTime t: type = "gh_date"; return new[] { t.ToBinary().ToString(C) };
                case Guid g: type = "gh_guid"; return new[] { g.ToString() };
                case string s: type = "gh_string"; return new[] { s };
                case byte[] a: type = "gh_bytearray"; return new[] { Convert.ToBase64String(a) };
                case double[] a: type = "gh_doublearray"; return new[] { string.Join(";", a.Select(S)) };
                case Point p: type = "gh_drawing_point"; return new[] { p.X.ToString(C), p.Y.ToString(C) };
                case PointF p: type = "gh_drawing_pointf"; return new[] { S(p.X), S(p.Y) };
                case Size s: type = "gh_drawing_size"; return new[] { s.Width.ToString(C), s.Height.ToString(C) };
                case SizeF s: type = "gh_drawing_sizef"; return new[] { S(s.Width), S(s.Height) };
                case Rectangle r: type = "gh_drawing_rectangle"; return new[] { r.X.ToString(C), r.Y.ToString(C), r.Width.ToString(C), r.Height.ToString(C) };
                case RectangleF r: type = "gh_drawing_rectanglef"; return new[] { S(r.X), S(r.Y), S(r.Width), S(r.Height) };
                // A colour is one decimal ARGB integer in both forms here. The real library's XML
                // instead puts an ARGB child element with the four channels separated by
                // semicolons inside the item.
                case Color c: type = "gh_drawing_color"; return new[] { c.ToArgb().ToString(C) };
            }
            // Values of the GH_IO.Types structs and Bitmap can be held in a GH_Item, but they fail
            // here. Since AppendObject does not encode, the failure surfaces only in
            // Serialize_Binary or Serialize_Xml. The real GH_IO writes such items, for example the
            // gh_version item its archives carry.
            throw new NotSupportedException("Items of type " + v?.GetType().Name + " are not stored by this stand-in");
        }

        internal static object Decode(string type, string[] p)
        {
            float F(int i) => float.Parse(p[i], C);
            int I(int i) => int.Parse(p[i], C);
            return type switch
            {
                "gh_bool" => p[0] == "true",
                "gh_byte" => byte.Parse(p[0], C),
                "gh_int32" => I(0),
                "gh_int64" => long.Parse(p[0], C),
                "gh_single" => F(0),
                "gh_double" => double.Parse(p[0], C),
                "gh_decimal" => decimal.Parse(p[0], C),
                "gh_date" => DateTime.FromBinary(long.Parse(p[0], C)),
                "gh_guid" => new Guid(p[0].Trim()),
                "gh_string" => p[0],
                "gh_bytearray" => Convert.FromBase64String(p[0]),
                "gh_doublearray" => p[0].Length == 0 ? new double[0] : p[0].Split(';').Select(s => double.Parse(s, C)).ToArray(),
                "gh_drawing_point" => new Point(I(0), I(1)),
                "gh_drawing_pointf" => new PointF(F(0), F(1)),
                "gh_drawing_size" => new Size(I(0), I(1)),
                "gh_drawing_sizef" => new SizeF(F(0), F(1)),
                "gh_drawing_rectangle" => new Rectangle(I(0), I(1), I(2), I(3)),
                "gh_drawing_rectanglef" => new RectangleF(F(0), F(1), F(2), F(3)),
                "gh_drawing_color" => Color.FromArgb(I(0)),
                _ => throw new NotSupportedException("Unknown item type " + type)
            };
        }
    }
}

namespace GH_IO.Serialization
{
    public enum GH_Message_Type { info, warning, error }

    public class GH_ArchiveMessage
    {
        internal GH_ArchiveMessage(string message, GH_Message_Type type) { Message = message; Type = type; }
        public string Message { get; }
        public GH_Message_Type Type { get; }
    }

    public interface GH_IChunk
    {
        string Name { get; }
    }

    public interface GH_IWriter : GH_IChunk
    {
        GH_IWriter CreateChunk(string chunk_name);
        GH_IWriter CreateChunk(string chunk_name, int chunk_index);
        void SetBoolean(string item_name, bool item_value);
        void SetInt32(string item_name, int item_value);
        void SetSingle(string item_name, float item_value);
        void SetString(string item_name, string item_value);
        void SetString(string item_name, int item_index, string item_value);
        void SetGuid(string item_name, Guid item_value);
        void SetGuid(string item_name, int item_index, Guid item_value);
        void SetByteArray(string item_name, byte[] item_value);
        void SetDate(string item_name, DateTime item_value);
        void SetDrawingPoint(string item_name, Point item_value);
        void SetDrawingPointF(string item_name, PointF item_value);
        void SetDrawingRectangleF(string item_name, RectangleF item_value);
        void SetDrawingColor(string item_name, Color item_value);
    }

    public interface GH_IReader : GH_IChunk
    {
        int ChunkCount { get; }
        bool ChunkExists(string name);
        bool ChunkExists(string name, int index);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
        bool ItemExists(string name);
        bool ItemExists(string name, int index);
        GH_Item FindItem(string name);
        bool GetBoolean(string item_name);
        int GetInt32(string item_name);
        float GetSingle(string item_name);
        string GetString(string item_name);
        string GetString(string item_name, int item_index);
        Guid GetGuid(string item_name);
        Guid GetGuid(string item_name, int item_index);
        byte[] GetByteArray(string item_name);
        DateTime GetDate(string item_name);
        Point GetDrawingPoint(string item_name);
        PointF GetDrawingPointF(string item_name);
        RectangleF GetDrawingRectangleF(string item_name);
        Color GetDrawingColor(string item_name);
        void AddMessage(string m, GH_Message_Type t);
    }

    /// <summary>A node of the archive tree. Names match case-insensitively; an index of -1 means "not indexed".</summary>
    public class GH_Chunk : GH_IReader, GH_IWriter
    {
        readonly List<GH_Item> items = new List<GH_Item>();
        readonly List<GH_Chunk> chunks = new List<GH_Chunk>();
        readonly GH_Archive archive;

        internal GH_Chunk(GH_Archive archive, string name, int index) { this.archive = archive; Name = name; Index = index; }

        public string Name { get; }
        public int Index { get; }
        public int ChunkCount => chunks.Count;
        public List<GH_IChunk> Chunks => chunks.Cast<GH_IChunk>().ToList();

        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        GH_Chunk Chunk(string n, int i) => chunks.FirstOrDefault(c => Is(c.Name, n) && c.Index == i);
        GH_Item Item(string n, int i) => items.FirstOrDefault(t => Is(t.Name, n) && t.Index == i);

        public bool ChunkExists(string name) => Chunk(name, -1) != null;
        public bool ChunkExists(string name, int index) => Chunk(name, index) != null;
        public GH_Chunk FindChunk(string name) => Chunk(name, -1);
        public GH_Chunk FindChunk(string name, int index) => Chunk(name, index);
        GH_IReader GH_IReader.FindChunk(string name) => FindChunk(name);
        GH_IReader GH_IReader.FindChunk(string name, int index) => FindChunk(name, index);

        public GH_Chunk CreateChunk(string chunk_name) => CreateChunk(chunk_name, -1);
        public GH_Chunk CreateChunk(string chunk_name, int chunk_index)
        {
            chunks.Remove(Chunk(chunk_name, chunk_index));
            var c = new GH_Chunk(archive, chunk_name, chunk_index);
            chunks.Add(c);
            return c;
        }
        GH_IWriter GH_IWriter.CreateChunk(string chunk_name) => CreateChunk(chunk_name);
        GH_IWriter GH_IWriter.CreateChunk(string chunk_name, int chunk_index) => CreateChunk(chunk_name, chunk_index);

        public bool ItemExists(string name) => Item(name, -1) != null;
        public bool ItemExists(string name, int index) => Item(name, index) != null;
        public GH_Item FindItem(string name) => Item(name, -1);
        public GH_Item FindItem(string name, int index) => Item(name, index);
        public bool RemoveItem(string itemName) => items.Remove(Item(itemName, -1));
        public bool RemoveItem(string itemName, int itemIndex) => items.Remove(Item(itemName, itemIndex));

        void Set(string n, int i, object v)
        {
            var k = items.FindIndex(t => Is(t.Name, n) && t.Index == i);
            var item = new GH_Item(n, i, v);
            if (k >= 0) items[k] = item; else items.Add(item);
        }

        T Get<T>(string n, int i)
        {
            var item = Item(n, i) ?? throw new KeyNotFoundException($"Item '{n}'{(i >= 0 ? $"({i})" : "")} not found in chunk '{Name}'");
            return (T)item.InternalData;
        }

        public void SetBoolean(string item_name, bool item_value) => Set(item_name, -1, item_value);
        public void SetInt32(string item_name, int item_value) => Set(item_name, -1, item_value);
        public void SetSingle(string item_name, float item_value) => Set(item_name, -1, item_value);
        public void SetString(string item_name, string item_value) => Set(item_name, -1, item_value ?? "");
        public void SetString(string item_name, int item_index, string item_value) => Set(item_name, item_index, item_value ?? "");
        public void SetGuid(string item_name, Guid item_value) => Set(item_name, -1, item_value);
        public void SetGuid(string item_name, int item_index, Guid item_value) => Set(item_name, item_index, item_value);
        public void SetByteArray(string item_name, byte[] item_value) => Set(item_name, -1, item_value);
        public void SetDate(string item_name, DateTime item_value) => Set(item_name, -1, item_value);
        public void SetDrawingPoint(string item_name, Point item_value) => Set(item_name, -1, item_value);
        public void SetDrawingPointF(string item_name, PointF item_value) => Set(item_name, -1, item_value);
        public void SetDrawingRectangleF(string item_name, RectangleF item_value) => Set(item_name, -1, item_value);
        public void SetDrawingColor(string item_name, Color item_value) => Set(item_name, -1, item_value);

        public bool GetBoolean(string item_name) => Get<bool>(item_name, -1);
        public int GetInt32(string item_name) => Get<int>(item_name, -1);
        public float GetSingle(string item_name) => Get<float>(item_name, -1);
        public string GetString(string item_name) => Get<string>(item_name, -1);
        public string GetString(string item_name, int item_index) => Get<string>(item_name, item_index);
        public Guid GetGuid(string item_name) => Get<Guid>(item_name, -1);
        public Guid GetGuid(string item_name, int item_index) => Get<Guid>(item_name, item_index);
        public byte[] GetByteArray(string item_name) => Get<byte[]>(item_name, -1);
        public DateTime GetDate(string item_name) => Get<DateTime>(item_name, -1);
        public Point GetDrawingPoint(string item_name) => Get<Point>(item_name, -1);
        public PointF GetDrawingPointF(string item_name) => Get<PointF>(item_name, -1);
        public RectangleF GetDrawingRectangleF(string item_name) => Get<RectangleF>(item_name, -1);
        public Color GetDrawingColor(string item_name) => Get<Color>(item_name, -1);

        public void AddMessage(string m, GH_Message_Type t) => archive.Messages.Add(new GH_ArchiveMessage(m, t));

        // Binary form: name, index, items (name, index, type, parts), child chunks.
        internal void Write(BinaryWriter w)
        {
            w.Write(Name); w.Write(Index); w.Write(items.Count);
            foreach (var t in items)
            {
                var parts = Codec.Encode(t.InternalData, out var type);
                w.Write(t.Name); w.Write(t.Index); w.Write(type); w.Write(parts.Length);
                foreach (var p in parts) w.Write(p);
            }
            w.Write(chunks.Count);
            foreach (var c in chunks) c.Write(w);
        }

        internal static GH_Chunk Read(BinaryReader r, GH_Archive archive)
        {
            var c = new GH_Chunk(archive, r.ReadString(), r.ReadInt32());
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                string name = r.ReadString(); int index = r.ReadInt32(); string type = r.ReadString();
                var parts = new string[r.ReadInt32()];
                for (int k = 0; k < parts.Length; k++) parts[k] = r.ReadString();
                c.items.Add(new GH_Item(name, index, Codec.Decode(type, parts)));
            }
            for (int n = r.ReadInt32(); n > 0; n--) c.chunks.Add(Read(r, archive));
            return c;
        }

        // XML form: <chunk name index?> holding <item name index? type_name> (text, or X/Y/W/H child elements) and <chunk>s.
        internal XElement ToXml()
        {
            var e = new XElement("chunk", new XAttribute("name", Name));
            if (Index >= 0) e.Add(new XAttribute("index", Index));
            foreach (var t in items)
            {
                var parts = Codec.Encode(t.InternalData, out var type);
                var x = new XElement("item", new XAttribute("name", t.Name));
                if (t.Index >= 0) x.Add(new XAttribute("index", t.Index));
                x.Add(new XAttribute("type_name", type));
                var names = Codec.Names(type);
                if (names == null) x.Value = parts[0];
                else for (int k = 0; k < names.Length; k++) x.Add(new XElement(names[k], parts[k]));
                e.Add(x);
            }
            foreach (var c in chunks) e.Add(c.ToXml());
            return e;
        }

        internal static GH_Chunk FromXml(XElement e, GH_Archive archive)
        {
            var c = new GH_Chunk(archive, (string)e.Attribute("name"), (int?)e.Attribute("index") ?? -1);
            foreach (var x in e.Elements("item"))
            {
                var type = (string)x.Attribute("type_name");
                var names = Codec.Names(type);
                var parts = names == null ? new[] { x.Value } : names.Select(n => (string)x.Element(n)).ToArray();
                c.items.Add(new GH_Item((string)x.Attribute("name"), (int?)x.Attribute("index") ?? -1, Codec.Decode(type, parts)));
            }
            foreach (var k in e.Elements("chunk")) c.chunks.Add(FromXml(k, archive));
            return c;
        }
    }

    /// <summary>Root of a chunk tree; objects are appended as (and extracted from) named top-level chunks.</summary>
    public class GH_Archive
    {
        const string Magic = "GH_IO stand-in archive 1";
        GH_Chunk root;

        public GH_Archive() { root = new GH_Chunk(this, "Root", -1); }

        public GH_Chunk GetRootNode => root;
        public List<GH_ArchiveMessage> Messages { get; } = new List<GH_ArchiveMessage>();

        public bool AppendObject(GH_ISerializable obj, string name)
        {
            try { return obj.Write(root.CreateChunk(name)); }
            catch (Exception e) { root.AddMessage($"Writing '{name}' failed: {e.Message}", GH_Message_Type.error); return false; }
        }

        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            var chunk = root.FindChunk(name);
            if (chunk == null) { root.AddMessage($"No chunk '{name}' in the archive", GH_Message_Type.error); return false; }
            try { return obj.Read(chunk); }
            catch (Exception e) { root.AddMessage($"Reading '{name}' failed: {e.Message}", GH_Message_Type.error); return false; }
        }

        public byte[] Serialize_Binary()
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8)) { w.Write(Magic); root.Write(w); }
            return ms.ToArray();
        }

        public bool Deserialize_Binary(byte[] data)
        {
            try
            {
                using var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
                if (r.ReadString() != Magic) throw new InvalidDataException("Not an archive");
                root = GH_Chunk.Read(r, this);
                return true;
            }
            catch (Exception e) { root.AddMessage("Binary archive could not be read: " + e.Message, GH_Message_Type.error); return false; }
        }

        public string Serialize_Xml()
        {
            // Carriage returns are written as character references so that text items keep them.
            var sb = new StringBuilder();
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize }))
                new XElement("Archive", root.ToXml()).WriteTo(w);
            return sb.ToString();
        }

        public bool Deserialize_Xml(string xml)
        {
            try
            {
                var chunk = XDocument.Parse(xml, LoadOptions.PreserveWhitespace).Root?.Element("chunk") ?? throw new InvalidDataException("Not an archive");
                root = GH_Chunk.FromXml(chunk, this);
                return true;
            }
            catch (Exception e) { root.AddMessage("XML archive could not be read: " + e.Message, GH_Message_Type.error); return false; }
        }
    }
}
