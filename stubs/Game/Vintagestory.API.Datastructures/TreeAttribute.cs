// Plain stand-in for the game's attribute trees: a keyed tree of typed values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute() { }
        public ScalarAttribute(T v) { value = v; }
        public object GetValue() => value;
        public virtual IAttribute Clone() => (IAttribute)MemberwiseClone();
        public override string ToString() => value?.ToString();
    }
    public class IntAttribute : ScalarAttribute<int> { public IntAttribute() { } public IntAttribute(int v) : base(v) { } }
    public class LongAttribute : ScalarAttribute<long> { public LongAttribute() { } public LongAttribute(long v) : base(v) { } }
    public class FloatAttribute : ScalarAttribute<float> { public FloatAttribute() { } public FloatAttribute(float v) : base(v) { } }
    public class DoubleAttribute : ScalarAttribute<double> { public DoubleAttribute() { } public DoubleAttribute(double v) : base(v) { } }
    public class BoolAttribute : ScalarAttribute<bool> { public BoolAttribute() { } public BoolAttribute(bool v) : base(v) { } }
    public class StringAttribute : ScalarAttribute<string> { public StringAttribute() { } public StringAttribute(string v) : base(v) { } }
    public class ByteArrayAttribute : ScalarAttribute<byte[]> { public ByteArrayAttribute() { } public ByteArrayAttribute(byte[] v) : base(v) { } }
    public class StringArrayAttribute : ScalarAttribute<string[]> { public StringArrayAttribute() { } public StringArrayAttribute(string[] v) : base(v) { } }
    public class IntArrayAttribute : ScalarAttribute<int[]> { public IntArrayAttribute() { } public IntArrayAttribute(int[] v) : base(v) { } public IntArrayAttribute(uint[] v) : base(System.Array.ConvertAll(v, x => (int)x)) { } public uint[] AsUint => value == null ? null : System.Array.ConvertAll(value, v => (uint)v); }
    public class FloatArrayAttribute : ScalarAttribute<float[]> { public FloatArrayAttribute() { } public FloatArrayAttribute(float[] v) : base(v) { } public override IAttribute Clone() => new FloatArrayAttribute((float[])value?.Clone()); }
    public class DoubleArrayAttribute : ScalarAttribute<double[]> { public DoubleArrayAttribute() { } public DoubleArrayAttribute(double[] v) : base(v) { } }
    public class ItemstackAttribute : ScalarAttribute<ItemStack>
    {
        public ItemstackAttribute() { }
        public ItemstackAttribute(ItemStack v) : base(v) { }
        public override IAttribute Clone() => new ItemstackAttribute(value?.Clone());
    }

    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        bool TryGetAttribute(string key, out IAttribute value);
        int Count { get; }
        IAttribute[] Values { get; }
        string[] Keys { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        int GetInt(string key, int defaultValue = 0);
        int? TryGetInt(string key);
        long GetLong(string key, long defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        float? TryGetFloat(string key);
        double GetDouble(string key, double defaultValue = 0);
        double? TryGetDouble(string key);
        bool GetBool(string key, bool defaultValue = false);
        bool? TryGetBool(string key);
        string GetString(string key, string defaultValue = null);
        byte[] GetBytes(string key, byte[] defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        void SetInt(string key, int value);
        void SetLong(string key, long value);
        void SetFloat(string key, float value);
        void SetDouble(string key, double value);
        void SetBool(string key, bool value);
        void SetString(string key, string value);
        void SetBytes(string key, byte[] value);
        void SetItemstack(string key, ItemStack stack);
        void SetAttribute(string key, IAttribute value);
        IAttribute GetAttribute(string key);
        new ITreeAttribute Clone();
    }

    public class TreeAttribute : ITreeAttribute
    {
        protected Dictionary<string, IAttribute> attributes = new Dictionary<string, IAttribute>();
        /// <summary>Raised by the stand-in when a path of a watched tree is marked dirty.</summary>
        public event Action<string> OnModified;

        public IAttribute this[string key] { get => attributes.TryGetValue(key, out var a) ? a : null; set => attributes[key] = value; }
        public bool TryGetAttribute(string key, out IAttribute value) => attributes.TryGetValue(key, out value);
        public int Count => attributes.Count;
        public IAttribute[] Values => attributes.Values.ToArray();
        public string[] Keys => attributes.Keys.ToArray();
        public object GetValue() => this;
        IAttribute IAttribute.Clone() => Clone();
        public ITreeAttribute Clone()
        {
            var t = new TreeAttribute();
            foreach (var kv in attributes) t.attributes[kv.Key] = kv.Value?.Clone();
            return t;
        }
        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => attributes.GetEnumerator();
        public bool HasAttribute(string key) => attributes.ContainsKey(key);
        public void RemoveAttribute(string key) => attributes.Remove(key);
        T Get<T>(string key) where T : class, IAttribute => attributes.TryGetValue(key, out var a) ? a as T : null;
        static double? Num(IAttribute a) => a?.GetValue() switch { int i => i, long l => l, float f => f, double d => d, _ => null };
        public int GetInt(string key, int defaultValue = 0) => TryGetInt(key) ?? defaultValue;
        public int? TryGetInt(string key) => Num(this[key]) is double d ? (int)d : null;
        public long GetLong(string key, long defaultValue = 0) => Num(this[key]) is double d ? (this[key] is LongAttribute la ? la.value : (long)d) : defaultValue;
        public float GetFloat(string key, float defaultValue = 0) => TryGetFloat(key) ?? defaultValue;
        public float? TryGetFloat(string key) => Num(this[key]) is double d ? (float)d : null;
        public double GetDouble(string key, double defaultValue = 0) => TryGetDouble(key) ?? defaultValue;
        public double? TryGetDouble(string key) => Num(this[key]);
        public bool GetBool(string key, bool defaultValue = false) => TryGetBool(key) ?? defaultValue;
        public bool? TryGetBool(string key) => Get<BoolAttribute>(key)?.value;
        public string GetString(string key, string defaultValue = null) => Get<StringAttribute>(key)?.value ?? defaultValue;
        public byte[] GetBytes(string key, byte[] defaultValue = null) => Get<ByteArrayAttribute>(key)?.value ?? defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;
        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (this[key] is ITreeAttribute t) return t;
            var n = new TreeAttribute(); attributes[key] = n; return n;
        }
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => Get<ItemstackAttribute>(key)?.value ?? defaultValue;
        public void SetInt(string key, int value) => attributes[key] = new IntAttribute(value);
        public void SetLong(string key, long value) => attributes[key] = new LongAttribute(value);
        public void SetFloat(string key, float value) => attributes[key] = new FloatAttribute(value);
        public void SetDouble(string key, double value) => attributes[key] = new DoubleAttribute(value);
        public void SetBool(string key, bool value) => attributes[key] = new BoolAttribute(value);
        public void SetString(string key, string value) => attributes[key] = new StringAttribute(value);
        public void SetBytes(string key, byte[] value) => attributes[key] = new ByteArrayAttribute(value);
        public void SetItemstack(string key, ItemStack stack) => attributes[key] = new ItemstackAttribute(stack);
        public void SetAttribute(string key, IAttribute value) => attributes[key] = value;
        public IAttribute GetAttribute(string key) => this[key];
        public void MarkPathDirty(string path) => OnModified?.Invoke(path);
        public void MarkAllDirty() => OnModified?.Invoke("");
        public override string ToString() => "{" + string.Join(", ", attributes.Select(kv => kv.Key + ": " + kv.Value)) + "}";
        /// <summary>The tree as bytes: each key with a type letter and its value (trees nested; item stacks are not kept).</summary>
        public byte[] ToBytes()
        {
            var ms = new System.IO.MemoryStream();
            using (var w = new System.IO.BinaryWriter(ms)) Write(w);
            return ms.ToArray();
        }
        void Write(System.IO.BinaryWriter w)
        {
            w.Write(attributes.Count);
            foreach (var kv in attributes)
            {
                w.Write(kv.Key);
                switch (kv.Value?.GetValue())
                {
                    case TreeAttribute t: w.Write('t'); t.Write(w); break;
                    case int v: w.Write('i'); w.Write(v); break;
                    case long v: w.Write('l'); w.Write(v); break;
                    case float v: w.Write('f'); w.Write(v); break;
                    case double v: w.Write('d'); w.Write(v); break;
                    case bool v: w.Write('b'); w.Write(v); break;
                    case string v: w.Write('s'); w.Write(v); break;
                    case byte[] v: w.Write('B'); w.Write(v.Length); w.Write(v); break;
                    case string[] v: w.Write('S'); w.Write(v.Length); foreach (var x in v) w.Write(x ?? ""); break;
                    case int[] v: w.Write('I'); w.Write(v.Length); foreach (var x in v) w.Write(x); break;
                    case float[] v: w.Write('F'); w.Write(v.Length); foreach (var x in v) w.Write(x); break;
                    case double[] v: w.Write('D'); w.Write(v.Length); foreach (var x in v) w.Write(x); break;
                    // Item stacks, null values and trees that are not TreeAttribute end here, so
                    // CreateFromBytes leaves their keys out; the game's tree bytes keep item
                    // stacks too.
                    default: w.Write('n'); break;
                }
            }
        }
        /// <summary>
        /// Reads only the layout Write produces (an entry count, then per entry the key, a type
        /// letter and the value), not the game's tree byte layout of a type id per entry and a
        /// closing zero byte, so bytes from the game do not load here.
        /// </summary>
        public static TreeAttribute CreateFromBytes(byte[] data)
        {
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
            return Read(r);
        }
        static TreeAttribute Read(System.IO.BinaryReader r)
        {
            var t = new TreeAttribute();
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                string key = r.ReadString();
                IAttribute a = r.ReadChar() switch
                {
                    't' => Read(r), 'i' => new IntAttribute(r.ReadInt32()), 'l' => new LongAttribute(r.ReadInt64()),
                    'f' => new FloatAttribute(r.ReadSingle()), 'd' => new DoubleAttribute(r.ReadDouble()), 'b' => new BoolAttribute(r.ReadBoolean()),
                    's' => new StringAttribute(r.ReadString()), 'B' => new ByteArrayAttribute(r.ReadBytes(r.ReadInt32())),
                    'S' => new StringArrayAttribute(Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray()),
                    'I' => new IntArrayAttribute(Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray()),
                    'F' => new FloatArrayAttribute(Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadSingle()).ToArray()),
                    'D' => new DoubleArrayAttribute(Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadDouble()).ToArray()),
                    _ => null
                };
                if (a != null) t.attributes[key] = a;
            }
            return t;
        }
    }

    /// <summary>The entity's synced tree; the stand-in copies it from server to client each tick.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        readonly List<(string path, Action listener)> listeners = new();
        public SyncedTreeAttribute() { OnModified += path => { foreach (var l in listeners.ToArray()) if (l.path == path) l.listener(); }; }
        public void RegisterModifiedListener(string path, Action listener) => listeners.Add((path, listener));
        public void UnregisterListener(Action listener) => listeners.RemoveAll(l => l.listener == listener);
        /// <summary>Copies the other side's tree; listeners of keys whose content changed are called.</summary>
        public void CopyFrom(ITreeAttribute other)
        {
            var before = attributes.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString());
            attributes.Clear();
            foreach (var kv in other) attributes[kv.Key] = kv.Value?.Clone();
            // A listener fires only if its key's ToString text differs before and after the copy;
            // arrays print just their type name, so a changed array fires nothing. In the game,
            // listeners run when the server sends a path marked dirty.
            foreach (var l in listeners.ToArray()) if (before.GetValueOrDefault(l.path) != this[l.path]?.ToString()) l.listener();
        }
    }
}
