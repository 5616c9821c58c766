/*
 * Keeps a Grasshopper-style archive chunk entirely in memory through the GH_IO reader and writer
 * interfaces. Each typed Set call boxes its value into one of two dictionaries: one keyed by name
 * alone, the other keyed by name and then by integer index. Get calls unbox the value with the
 * same key shape, and TryGet calls do the same but report a miss instead of throwing. Child chunks
 * sit in two parallel maps with the same shapes, which the base class only queries, counts and
 * removes from. A value must be set before it is read, and the "InstanceGuid" name is routed to a
 * property rather than to the dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using DefinitionLibrary.Shared;
using GH_IO.Serialization;
using GH_IO.Types;

namespace DefinitionLibrary.Document
{
    /// <summary>
    /// Serves as both writer and reader over the same state, so values set through the writer side
    /// can be read back at once through the reader side without any serialization step in between.
    /// </summary>
    public abstract class GH_ReaderWriterBase: GH_IWriter, GH_IReader
    {
        /// <summary>
        /// Stored for subclasses; no member of this class writes to it after construction.
        /// </summary>
        protected IFileLogger logger;

        /// <summary>
        /// Each concrete subclass supplies its own identifier here.
        /// </summary>
        public abstract Guid ComponentGuid { get; }
        /// <summary>
        /// Left to subclasses; the class itself never adds entries to chunksByName or
        /// chunksByNameAndIndex, so any chunk lookup relies on subclass code filling those maps.
        /// </summary>
        public abstract GH_IWriter CreateChunk(string chunk_name);

        public abstract GH_IWriter CreateChunk(string chunk_name, int chunk_index);

        /// <summary>
        /// Reads the single value stored under "Name", so it throws NotImplementedException until
        /// SetString("Name", ...) or another setter has stored that key, and an
        /// InvalidCastException if the stored value is not a string.
        /// </summary>
        public virtual string Name
        {
            get
            {
                return GetString(@"Name");
            }
        }

        /// <summary>
        /// Holds the value written by SetGuid("InstanceGuid", ...) instead of singleValues, which
        /// is why GetGuid and ItemExists special-case that name.
        /// </summary>
        public virtual Guid InstanceGuid { get; set; }

        /// <summary>
        /// Messages are grouped by type; AddMessage creates a type's list on its first message, so
        /// a type that never received one has no key at all.
        /// </summary>
        public readonly Dictionary<GH_Message_Type, List<string>> Messages = new Dictionary<GH_Message_Type, List<string>>();
        public readonly List<string> Comments = new List<string>();

        /// <summary>
        /// -1 marks a chunk created without an index; the constructor only replaces it with a
        /// non-negative value.
        /// </summary>
        public virtual int Index { get; set; } = -1;

        /// <summary>
        /// Chunks addressed by name alone; a second chunk under the same name replaces the first,
        /// because this is a plain dictionary.
        /// </summary>
        protected readonly Dictionary<string, GH_ReaderWriterBase> chunksByName = new Dictionary<string, GH_ReaderWriterBase>();
        /// <summary>
        /// Chunks addressed by name and index; the outer key is the name and the inner key the
        /// index, so "P"/0 and "P"/1 are separate entries under one outer key.
        /// </summary>
        protected readonly Dictionary<string, Dictionary<int, GH_ReaderWriterBase>> chunksByNameAndIndex = new Dictionary<string, Dictionary<int, GH_ReaderWriterBase>>();
        /// <summary>
        /// Values set without an index, boxed as object; the read-back cast must match the exact
        /// stored type.
        /// </summary>
        protected readonly Dictionary<string, object> singleValues = new Dictionary<string, object>();
        /// <summary>
        /// Values set with an index. This name space is separate from singleValues, so
        /// SetInt32("X", 1) and SetInt32("X", 0, 2) both survive and are read back by different
        /// overloads.
        /// </summary>
        protected readonly Dictionary<string, Dictionary<int, object>> indexedValues = new Dictionary<string, Dictionary<int, object>>();
        
        /// <summary>
        /// Only a non-negative index is copied. For example, passing -5 leaves Index at its default
        /// of -1, so every negative input collapses to "no index".
        /// </summary>
        public GH_ReaderWriterBase(IFileLogger logger, int index = -1)
        {
            if (index >= 0)
            {
                this.Index = index;
            }

            this.logger = logger;
        }
        
        /// <summary>
        /// A null index selects singleValues, and any other index selects indexedValues. The (T)
        /// cast is an unboxing, so the requested type must be the exact stored type. After
        /// SetInt32("A", 5), GetInt64("A") throws InvalidCastException because a boxed int cannot
        /// be unboxed as long.
        /// </summary>
        protected T GetValue<T>(string key, int? index = null) {
            if (index == null)
            {
                if ( singleValues.ContainsKey(key) )
                    return (T) singleValues[key];
            }
            else
            {
                if ( indexedValues.ContainsKey(key) && indexedValues[key].ContainsKey(index.Value) )
                    return (T) indexedValues[key][index.Value];
            }

            // A miss ends in NotImplementedException whose message names the key and, when
            // present, the index, e.g. "The key(s) 'Name' and index '2' were not found."
            throw new NotImplementedException(@"The key(s) '" + key + @"'" + (index.HasValue ? string.Format(@" and index '{0}'", index.Value) : @"") + @" were not found.");
        }

        /// <summary>
        /// Setting overwrites any earlier value under the same key (and index), regardless of its
        /// type. A null key makes the dictionary throw ArgumentNullException.
        /// </summary>
        protected void SetValue<T>(string key, T value, int? index = null)
        {
            if (index == null)
            {
                singleValues[key] = (object) value;
            }
            else
            {
                // The inner dictionary for a name is created on first indexed write, so
                // indexedValues never holds a name that was never written with an index.
                if (!indexedValues.ContainsKey(key))
                {
                    indexedValues[key] = new Dictionary<int, object>();
                }

                indexedValues[key][index.Value] = (object) value;
            }
        }

        /// <summary>
        /// Mirrors GetValue but returns false on a miss and leaves the caller's value unchanged, so
        /// the caller's initial value acts as the default. A type mismatch still throws
        /// InvalidCastException rather than returning false.
        /// </summary>
        protected bool TryGetValue<T>(string key, ref T value, int? index = null)
        {
            if (index == null)
            {
                if ( singleValues.ContainsKey(key) )
                {
                    value = (T) singleValues[key];

                    return true;
                }
            }
            else
            {
                if ( indexedValues.ContainsKey(key) && indexedValues[key].ContainsKey(index.Value) )
                {
                    value = (T) indexedValues[key][index.Value];

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null rather than throwing when no chunk was stored under the name, unlike the
        /// value getters.
        /// </summary>
        public virtual GH_IReader FindChunk(string name)
        {
            if ( chunksByName.ContainsKey(name) )
                return chunksByName[name];

            return null;
        }

        /// <summary>
        /// Both levels are checked, so an unknown name and a known name with an unknown index both
        /// give null.
        /// </summary>
        public virtual GH_IReader FindChunk(string name, int index)
        {
            if ( chunksByNameAndIndex.ContainsKey(name) && chunksByNameAndIndex[name].ContainsKey(index) )
                return chunksByNameAndIndex[name][index];

            return null;
        }

        /// <summary>
        /// A missing name ends in NotImplementedException instead of false, so callers that are
        /// unsure check ChunkExists first.
        /// </summary>
        public virtual bool RemoveChunk(string chunk_name)
        {
            if ( chunksByName.ContainsKey(chunk_name) )
            {
                chunksByName.Remove(chunk_name);

                return true;
            }
            
            throw new NotImplementedException();
        }

        /// <summary>
        /// When the last index under a name is removed, the name itself is dropped, so
        /// chunksByNameAndIndex never keeps an empty inner map from this path.
        /// </summary>
        public virtual bool RemoveChunk(string chunk_name, int chunk_index)
        {
            if ( chunksByNameAndIndex.ContainsKey(chunk_name) && chunksByNameAndIndex[chunk_name].ContainsKey(chunk_index) )
            {
                chunksByNameAndIndex[chunk_name].Remove(chunk_index);

                if ( chunksByNameAndIndex[chunk_name].Count == 0 )
                    chunksByNameAndIndex.Remove(chunk_name);

                return true;
            }
            
            throw new NotImplementedException();
        }

        /// <summary>
        /// Searches by object identity: the == between a GH_ReaderWriterBase and a GH_IChunk is a
        /// reference comparison. The single-name map is tried first, then the indexed map, and only
        /// the first match is removed.
        /// </summary>
        public virtual bool RemoveChunk(GH_IChunk chunk)
        {
            // The cast to a nullable KeyValuePair makes FirstOrDefault return null on no match;
            // without it, the default struct would come back with a null key and pass the null
            // check.
            var singleNameAndValue = chunksByName?.Where(kvp => kvp.Value == chunk)?.Cast<KeyValuePair<string, GH_ReaderWriterBase>?>().FirstOrDefault();
            if (singleNameAndValue != null)
            {
                chunksByName.Remove(singleNameAndValue.Value.Key);
                    
                return true;
            }
          
            
            // Flattens every (name, index) pair whose chunk is the target, then delegates to
            // RemoveChunk(name, index) so the empty-inner-map cleanup also applies here.
            var indexedNameAndValue = chunksByNameAndIndex?.SelectMany(kvp => kvp.Value.Where(ikvp => ikvp.Value == chunk).Select(ikvp => new KeyValuePair<string, int>(kvp.Key, ikvp.Key)))?.Cast<KeyValuePair<string, int>?>().FirstOrDefault();
            if (indexedNameAndValue != null)
            {
                RemoveChunk(indexedNameAndValue.Value.Key, indexedNameAndValue.Value.Value);
                    
                return true;
            }
            
            // Reached only when the chunk is in neither map.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sums both maps. With 2 named chunks, plus "P" at 3 indices and "Q" at 1 index, the count
        /// is 2 + 3 + 1 = 6.
        /// </summary>
        public virtual int ChunkCount
        {
            get
            {
                return chunksByName.Count + chunksByNameAndIndex.Keys.Sum(k => chunksByNameAndIndex[k].Count);
            }
        }

        public virtual List<GH_IChunk> Chunks
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds a new list on each access: all single values first, then every indexed value,
        /// each passed to GH_ItemFactory with its key (and index). InstanceGuid lives in a
        /// property, not a dictionary, so it is not among these items.
        /// </summary>
        public virtual List<GH_Item> Items
        {
            get
            {
                var items = new List<GH_Item>();

                foreach (var key in singleValues.Keys)
                {
                    items.Add(GH_ItemFactory.CreateGHItem(key, singleValues[key]));
                }
                foreach (var key in indexedValues.Keys)
                {
                    foreach (var index in indexedValues[key].Keys)
                    {
                        items.Add(GH_ItemFactory.CreateGHItem(key, index, indexedValues[key][index]));
                    }
                }

                return items;
            }
        }

        /// <summary>
        /// "InstanceGuid" is reported present even before SetGuid stores it, because that value
        /// lives in the property and always has a Guid. Every other name is looked up in
        /// singleValues only, so indexed-only names return false here.
        /// </summary>
        public virtual bool ItemExists(string name)
        {
            if ( new[] {
                        @"InstanceGuid"
                    }.Any(n => n.Eq(name)) )
                return true;

            return singleValues.ContainsKey(name);
        }

        /// <summary>
        /// Dictionary.Remove gives false for an absent name, so this overload never throws on a
        /// miss.
        /// </summary>
        public virtual bool RemoveItem(string itemName)
        {
            return singleValues.Remove(itemName);
        }

        /// <summary>
        /// Leaves an inner map behind even when its last index is removed; ItemCount is unaffected
        /// because an empty map adds 0 to the sum.
        /// </summary>
        public virtual bool RemoveItem(string itemName, int itemIndex)
        {
            return indexedValues.ContainsKey(itemName) && indexedValues[itemName].Remove(itemIndex);
        }

        /// <summary>
        /// Same shape as ChunkCount: one per single value plus the size of every indexed map. It
        /// does not count InstanceGuid.
        /// </summary>
        public virtual int ItemCount
        {
            get
            {
                return singleValues.Count + indexedValues.Keys.Sum(k => indexedValues[k].Count);
            }
        }

        public virtual GH_Archive Archive
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Always null; this in-memory object has no location on disk.
        /// </summary>
        public virtual string ArchiveLocation
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Comments are appended in call order and duplicates are kept.
        /// </summary>
        public virtual void AddComment(string comment_text)
        {
            Comments.Add(comment_text);
        }

        /// <summary>
        /// The list for a message type is created on first use, so later messages of that type
        /// append to the same list.
        /// </summary>
        public virtual void AddMessage(string m, GH_Message_Type t)
        {
            if ( !Messages.ContainsKey(t) )
            {
                Messages.Add(t, new List<string>());
            }

            Messages[t].Add(m);
        }
        
        public virtual void Read(BinaryReader reader)
        {
            throw new NotImplementedException();
        }

        public virtual void Read(XmlNode node)
        {
            throw new NotImplementedException();
        }

        public virtual void Write(BinaryWriter writer)
        {
            throw new NotImplementedException();
        }

        public virtual void Write(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This and every other typed setter below only choose between the single and indexed
        /// overloads of SetValue; the method name does not convert the value, so the read-back Get
        /// must use the same type.
        /// </summary>
        public virtual void SetBoolean(string item_name, bool item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetBoolean(string item_name, int item_index, bool item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetByte(string item_name, byte item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetByte(string item_name, int item_index, byte item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetInt32(string item_name, int item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetInt32(string item_name, int item_index, int item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetInt64(string item_name, long item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetInt64(string item_name, int item_index, long item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetSingle(string item_name, float item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetSingle(string item_name, int item_index, float item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDouble(string item_name, double item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDouble(string item_name, int item_index, double item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDecimal(string item_name, decimal item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDecimal(string item_name, int item_index, decimal item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDate(string item_name, DateTime item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDate(string item_name, int item_index, DateTime item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        /// <summary>
        /// "InstanceGuid" goes to the property and skips singleValues, so FindItem, Items and
        /// ItemCount do not see it, while GetGuid and ItemExists do.
        /// </summary>
        public virtual void SetGuid(string item_name, Guid item_value)
        {
            if ( item_name.Eq(@"InstanceGuid") )
            {
                InstanceGuid = item_value;

                return ;
            }

            SetValue(item_name, item_value);
        }

        /// <summary>
        /// The indexed overload has no InstanceGuid special case; an indexed "InstanceGuid" is
        /// stored like any other Guid.
        /// </summary>
        public virtual void SetGuid(string item_name, int item_index, Guid item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetString(string item_name, string item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetString(string item_name, int item_index, string item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        /// <summary>
        /// Both strings are stored together as a two-element array {absolutePath, basePath};
        /// GetPath returns exactly that array.
        /// </summary>
        public virtual void SetPath(string item_name, string absolutePath, string basePath)
        {
            SetValue(item_name, new[] {absolutePath, basePath});
        }

        public virtual void SetPath(string item_name, int item_index, string absolutePath, string basePath)
        {
            SetValue(item_name, new[] {absolutePath, basePath}, item_index);
        }

        /// <summary>
        /// Point and the other System.Drawing structs are boxed on store, so later changes to the
        /// caller's local variable do not alter the stored value.
        /// </summary>
        public virtual void SetDrawingPoint(string item_name, Point item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDrawingPoint(string item_name, int item_index, Point item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDrawingPointF(string item_name, PointF item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDrawingPointF(string item_name, int item_index, PointF item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDrawingSize(string item_name, Size item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDrawingSize(string item_name, int item_index, Size item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDrawingSizeF(string item_name, SizeF item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDrawingSizeF(string item_name, int item_index, SizeF item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDrawingRectangle(string item_name, Rectangle item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDrawingRectangle(string item_name, int item_index, Rectangle item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDrawingRectangleF(string item_name, RectangleF item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDrawingRectangleF(string item_name, int item_index, RectangleF item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetDrawingColor(string item_name, Color item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDrawingColor(string item_name, int item_index, Color item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        /// <summary>
        /// Bitmap is a reference type, so the dictionary keeps the same object the caller passed;
        /// disposing or editing it afterwards affects what GetDrawingBitmap returns.
        /// </summary>
        public virtual void SetDrawingBitmap(string item_name, Bitmap item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDrawingBitmap(string item_name, int item_index, Bitmap item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        /// <summary>
        /// The stored value is the caller's array reference, so element changes made after this
        /// call show through GetByteArray.
        /// </summary>
        public virtual void SetByteArray(string item_name, byte[] item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetByteArray(string item_name, int item_index, byte[] item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        /// <summary>
        /// As with byte arrays, the stored value is the caller's double[] itself, not a snapshot of
        /// it.
        /// </summary>
        public virtual void SetDoubleArray(string item_name, double[] item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetDoubleArray(string item_name, int item_index, double[] item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetPoint2D(string item_name, GH_Point2D item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetPoint2D(string item_name, int item_index, GH_Point2D item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetPoint3D(string item_name, GH_Point3D item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetPoint3D(string item_name, int item_index, GH_Point3D item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetPoint4D(string item_name, GH_Point4D item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetPoint4D(string item_name, int item_index, GH_Point4D item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetInterval1D(string item_name, GH_Interval1D item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetInterval1D(string item_name, int item_index, GH_Interval1D item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetInterval2D(string item_name, GH_Interval2D item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetInterval2D(string item_name, int item_index, GH_Interval2D item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetLine(string item_name, GH_Line item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetLine(string item_name, int item_index, GH_Line item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetBoundingBox(string item_name, GH_BoundingBox item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetBoundingBox(string item_name, int item_index, GH_BoundingBox item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetPlane(string item_name, GH_Plane item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetPlane(string item_name, int item_index, GH_Plane item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        public virtual void SetVersion(string item_name, GH_Version item_value)
        {
            SetValue(item_name, item_value);
        }

        public virtual void SetVersion(string item_name, int item_index, GH_Version item_value)
        {
            SetValue(item_name, item_value, item_index);
        }

        /// <summary>
        /// Builds the GH_Version here, so this overload and SetVersion(name, GH_Version) are read
        /// back the same way through GetVersion.
        /// </summary>
        public virtual void SetVersion(string item_name, int major, int minor, int revision)
        {
            SetValue(item_name, new GH_Version(major, minor, revision));
        }

        public virtual void SetVersion(string item_name, int item_index, int major, int minor, int revision)
        {
            SetValue(item_name, new GH_Version(major, minor, revision), item_index);
        }

        /// <summary>
        /// Checks only the name-only map; a chunk stored under a name with an index is not found by
        /// this overload.
        /// </summary>
        public virtual bool ChunkExists(string name)
        {
            return chunksByName.ContainsKey(name);
        }

        public virtual bool ChunkExists(string name, int index)
        {
            return chunksByNameAndIndex.ContainsKey(name) && chunksByNameAndIndex[name].ContainsKey(index);
        }

        /// <summary>
        /// Returns null on a miss instead of throwing, and wraps the raw stored object through
        /// GH_ItemFactory on each call.
        /// </summary>
        public virtual GH_Item FindItem(string name)
        {
            return singleValues.ContainsKey(name) ? GH_ItemFactory.CreateGHItem(name, singleValues[name]) : null;
        }

        /// <summary>
        /// Returns null when either the name or the index is absent.
        /// </summary>
        public virtual GH_Item FindItem(string name, int index)
        {
            return indexedValues.ContainsKey(name) && indexedValues[name].ContainsKey(index) ? GH_ItemFactory.CreateGHItem(name, index, indexedValues[name][index]) : null;
        }

        public virtual bool ItemExists(string name, int index)
        {
            return indexedValues.ContainsKey(name) && indexedValues[name].ContainsKey(index);
        }

        /// <summary>
        /// This and the other Get methods below throw NotImplementedException on a missing key and
        /// InvalidCastException when the stored type differs from the requested one.
        /// </summary>
        public virtual bool GetBoolean(string item_name)
        {
            return GetValue<bool>(item_name);
        }

        public virtual bool GetBoolean(string item_name, int item_index)
        {
            return GetValue<bool>(item_name, item_index);
        }

        public virtual byte GetByte(string item_name)
        {
            return GetValue<byte>(item_name);
        }

        public virtual byte GetByte(string item_name, int item_index)
        {
            return GetValue<byte>(item_name, item_index);
        }

        public virtual int GetInt32(string item_name)
        {
            return GetValue<int>(item_name);
        }

        public virtual int GetInt32(string item_name, int item_index)
        {
            return GetValue<int>(item_name, item_index);
        }

        public virtual long GetInt64(string item_name)
        {
            return GetValue<long>(item_name);
        }

        public virtual long GetInt64(string item_name, int item_index)
        {
            return GetValue<long>(item_name, item_index);
        }

        public virtual float GetSingle(string item_name)
        {
            return GetValue<float>(item_name);
        }

        public virtual float GetSingle(string item_name, int item_index)
        {
            return GetValue<float>(item_name, item_index);
        }

        public virtual double GetDouble(string item_name)
        {
            return GetValue<double>(item_name);
        }

        public virtual double GetDouble(string item_name, int item_index)
        {
            return GetValue<double>(item_name, item_index);
        }

        public virtual decimal GetDecimal(string item_name)
        {
            return GetValue<decimal>(item_name);
        }

        public virtual decimal GetDecimal(string item_name, int item_index)
        {
            return GetValue<decimal>(item_name, item_index);
        }

        public virtual DateTime GetDate(string item_name)
        {
            return GetValue<DateTime>(item_name);
        }

        public virtual DateTime GetDate(string item_name, int item_index)
        {
            return GetValue<DateTime>(item_name, item_index);
        }

        /// <summary>
        /// Returns the property for "InstanceGuid", so it never throws for that name; any other
        /// name goes through GetValue.
        /// </summary>
        public virtual Guid GetGuid(string item_name)
        {
            if ( item_name.Eq(@"InstanceGuid") )
                return InstanceGuid;

            return GetValue<Guid>(item_name);
        }

        public virtual Guid GetGuid(string item_name, int item_index)
        {
            return GetValue<Guid>(item_name, item_index);
        }

        public virtual string GetString(string item_name)
        {
            return GetValue<string>(item_name);
        }

        public virtual string GetString(string item_name, int item_index)
        {
            return GetValue<string>(item_name, item_index);
        }

        /// <summary>
        /// basePath is not used; the stored two-element array comes back as it was saved, so its
        /// second element is the base path given to SetPath.
        /// </summary>
        public virtual string[] GetPath(string item_name, string basePath)
        {
            return GetValue<string[]>(item_name);
        }

        /// <summary>
        /// Like the single overload, this ignores basePath and returns the stored {absolutePath,
        /// basePath} pair at that index.
        /// </summary>
        public virtual string[] GetPath(string item_name, int item_index, string basePath)
        {
            return GetValue<string[]>(item_name, item_index);
        }

        public virtual Point GetDrawingPoint(string item_name)
        {
            return GetValue<Point>(item_name);
        }

        public virtual Point GetDrawingPoint(string item_name, int item_index)
        {
            return GetValue<Point>(item_name, item_index);
        }

        public virtual PointF GetDrawingPointF(string item_name)
        {
            return GetValue<PointF>(item_name);
        }

        public virtual PointF GetDrawingPointF(string item_name, int item_index)
        {
            return GetValue<PointF>(item_name, item_index);
        }

        public virtual Size GetDrawingSize(string item_name)
        {
            return GetValue<Size>(item_name);
        }

        public virtual Size GetDrawingSize(string item_name, int item_index)
        {
            return GetValue<Size>(item_name, item_index);
        }

        public virtual SizeF GetDrawingSizeF(string item_name)
        {
            return GetValue<SizeF>(item_name);
        }

        public virtual SizeF GetDrawingSizeF(string item_name, int item_index)
        {
            return GetValue<SizeF>(item_name, item_index);
        }

        public virtual Rectangle GetDrawingRectangle(string item_name)
        {
            return GetValue<Rectangle>(item_name);
        }

        public virtual Rectangle GetDrawingRectangle(string item_name, int item_index)
        {
            return GetValue<Rectangle>(item_name, item_index);
        }

        public virtual RectangleF GetDrawingRectangleF(string item_name)
        {
            return GetValue<RectangleF>(item_name);
        }

        public virtual RectangleF GetDrawingRectangleF(string item_name, int item_index)
        {
            return GetValue<RectangleF>(item_name, item_index);
        }

        public virtual Color GetDrawingColor(string item_name)
        {
            return GetValue<Color>(item_name);
        }

        public virtual Color GetDrawingColor(string item_name, int item_index)
        {
            return GetValue<Color>(item_name, item_index);
        }

        /// <summary>
        /// Hands back the stored Bitmap reference itself, shared with whoever called
        /// SetDrawingBitmap.
        /// </summary>
        public virtual Bitmap GetDrawingBitmap(string item_name)
        {
            return GetValue<Bitmap>(item_name);
        }

        public virtual Bitmap GetDrawingBitmap(string item_name, int item_index)
        {
            return GetValue<Bitmap>(item_name, item_index);
        }

        /// <summary>
        /// Returns the stored array reference, so writing to the result changes the stored item as
        /// well.
        /// </summary>
        public virtual byte[] GetByteArray(string item_name)
        {
            return GetValue<byte[]>(item_name);
        }

        public virtual byte[] GetByteArray(string item_name, int item_index)
        {
            return GetValue<byte[]>(item_name, item_index);
        }

        public virtual double[] GetDoubleArray(string item_name)
        {
            return GetValue<double[]>(item_name);
        }

        public virtual double[] GetDoubleArray(string item_name, int item_index)
        {
            return GetValue<double[]>(item_name, item_index);
        }

        public virtual GH_Point2D GetPoint2D(string item_name)
        {
            return GetValue<GH_Point2D>(item_name);
        }

        public virtual GH_Point2D GetPoint2D(string item_name, int item_index)
        {
            return GetValue<GH_Point2D>(item_name, item_index);
        }

        public virtual GH_Point3D GetPoint3D(string item_name)
        {
            return GetValue<GH_Point3D>(item_name);
        }

        public virtual GH_Point3D GetPoint3D(string item_name, int item_index)
        {
            return GetValue<GH_Point3D>(item_name, item_index);
        }

        public virtual GH_Point4D GetPoint4D(string item_name)
        {
            return GetValue<GH_Point4D>(item_name);
        }

        public virtual GH_Point4D GetPoint4D(string item_name, int item_index)
        {
            return GetValue<GH_Point4D>(item_name, item_index);
        }

        public virtual GH_Interval1D GetInterval1D(string item_name)
        {
            return GetValue<GH_Interval1D>(item_name);
        }

        public virtual GH_Interval1D GetInterval1D(string item_name, int item_index)
        {
            return GetValue<GH_Interval1D>(item_name, item_index);
        }

        public virtual GH_Interval2D GetInterval2D(string item_name)
        {
            return GetValue<GH_Interval2D>(item_name);
        }

        public virtual GH_Interval2D GetInterval2D(string item_name, int item_index)
        {
            return GetValue<GH_Interval2D>(item_name, item_index);
        }

        public virtual GH_Line GetLine(string item_name)
        {
            return GetValue<GH_Line>(item_name);
        }

        public virtual GH_Line GetLine(string item_name, int item_index)
        {
            return GetValue<GH_Line>(item_name, item_index);
        }

        public virtual GH_BoundingBox GetBoundingBox(string item_name)
        {
            return GetValue<GH_BoundingBox>(item_name);
        }

        public virtual GH_BoundingBox GetBoundingBox(string item_name, int item_index)
        {
            return GetValue<GH_BoundingBox>(item_name, item_index);
        }

        public virtual GH_Plane GetPlane(string item_name)
        {
            return GetValue<GH_Plane>(item_name);
        }

        public virtual GH_Plane GetPlane(string item_name, int item_index)
        {
            return GetValue<GH_Plane>(item_name, item_index);
        }

        /// <summary>
        /// Works for values stored through either SetVersion form, since both store a GH_Version.
        /// </summary>
        public virtual GH_Version GetVersion(string item_name)
        {
            return GetValue<GH_Version>(item_name);
        }

        public virtual GH_Version GetVersion(string item_name, int item_index)
        {
            return GetValue<GH_Version>(item_name, item_index);
        }


        /// <summary>
        /// This and every TryGet below return false on a missing key and leave the ref argument
        /// unchanged. A present key with a different stored type still throws InvalidCastException
        /// from the unboxing.
        /// </summary>
        public virtual bool TryGetBoolean(string item_name, ref bool value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetBoolean(string item_name, int item_index, ref bool value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetByte(string item_name, ref byte value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetByte(string item_name, int item_index, ref byte value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetInt32(string item_name, ref int value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetInt32(string item_name, int item_index, ref int value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetInt64(string item_name, ref long value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetInt64(string item_name, int item_index, ref long value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetSingle(string item_name, ref float value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetSingle(string item_name, int item_index, ref float value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDouble(string item_name, ref double value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDouble(string item_name, int item_index, ref double value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDecimal(string item_name, ref decimal value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDecimal(string item_name, int item_index, ref decimal value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDate(string item_name, ref DateTime value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDate(string item_name, int item_index, ref DateTime value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        /// <summary>
        /// Looks only in singleValues, with no InstanceGuid special case, so after
        /// SetGuid("InstanceGuid", g) this returns false while GetGuid returns g.
        /// </summary>
        public virtual bool TryGetGuid(string item_name, ref Guid value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetGuid(string item_name, int item_index, ref Guid value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        /// <summary>
        /// A stored null string is found and copied out, so the method returns true with value set
        /// to null.
        /// </summary>
        public virtual bool TryGetString(string item_name, ref string value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetString(string item_name, int item_index, ref string value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        /// <summary>
        /// The boxed Point is unboxed into a fresh copy on success, so editing value afterwards
        /// does not touch the stored item.
        /// </summary>
        public virtual bool TryGetDrawingPoint(string item_name, ref Point value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDrawingPoint(string item_name, int item_index, ref Point value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDrawingPointF(string item_name, ref PointF value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDrawingPointF(string item_name, int item_index, ref PointF value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDrawingSize(string item_name, ref Size value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDrawingSize(string item_name, int item_index, ref Size value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDrawingSizeF(string item_name, ref SizeF value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDrawingSizeF(string item_name, int item_index, ref SizeF value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDrawingRectangle(string item_name, ref Rectangle value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDrawingRectangle(string item_name, int item_index, ref Rectangle value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDrawingRectangleF(string item_name, ref RectangleF value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDrawingRectangleF(string item_name, int item_index, ref RectangleF value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetDrawingColor(string item_name, ref Color value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetDrawingColor(string item_name, int item_index, ref Color value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        /// <summary>
        /// On success, value receives the unboxed GH_Point2D stored under the name.
        /// </summary>
        public virtual bool TryGetPoint2D(string item_name, ref GH_Point2D value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetPoint2D(string item_name, int item_index, ref GH_Point2D value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetPoint3D(string item_name, ref GH_Point3D value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetPoint3D(string item_name, int item_index, ref GH_Point3D value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetPoint4D(string item_name, ref GH_Point4D value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetPoint4D(string item_name, int item_index, ref GH_Point4D value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        /// <summary>
        /// Needs a value stored through SetInterval1D; any other stored type under the name throws
        /// instead of returning false.
        /// </summary>
        public virtual bool TryGetInterval1D(string item_name, ref GH_Interval1D value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetInterval1D(string item_name, int item_index, ref GH_Interval1D value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetInterval2D(string item_name, ref GH_Interval2D value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetInterval2D(string item_name, int item_index, ref GH_Interval2D value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetLine(string item_name, ref GH_Line value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetLine(string item_name, int item_index, ref GH_Line value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetBoundingBox(string item_name, ref GH_BoundingBox value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetBoundingBox(string item_name, int item_index, ref GH_BoundingBox value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        public virtual bool TryGetPlane(string item_name, ref GH_Plane value)
        {
            return TryGetValue(item_name, ref value);
        }

        public virtual bool TryGetPlane(string item_name, int item_index, ref GH_Plane value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }

        /// <summary>
        /// Finds versions stored by any SetVersion overload without an index, because each stores a
        /// GH_Version in singleValues.
        /// </summary>
        public virtual bool TryGetVersion(string item_name, ref GH_Version value)
        {
            return TryGetValue(item_name, ref value);
        }

        /// <summary>
        /// Reads indexedValues only; a version set without an index is not found here even under
        /// the same name.
        /// </summary>
        public virtual bool TryGetVersion(string item_name, int item_index, ref GH_Version value)
        {
            return TryGetValue(item_name, ref value, item_index);
        }
    }
}
