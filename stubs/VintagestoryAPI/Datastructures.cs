/*
 * Stand-in for the game: the attribute trees and the JSON wrapper that this mod's code reads and
 * writes, written from its calls. SyncedTreeAttribute remembers which keys changed, so the
 * stand-in game sends only those from server to client, as the game does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        long GetLong(string key, long defaultValue = 0);
        void SetLong(string key, long value);
        int GetInt(string key, int defaultValue = 0);
        void SetInt(string key, int value);
        float GetFloat(string key, float defaultValue = 0);
        void SetFloat(string key, float value);
        double GetDouble(string key, double defaultValue = 0);
        void SetDouble(string key, double value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute Clone();
    }

    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, object> values = new();
        public IEnumerable<string> Keys => values.Keys;

        protected virtual void Changed(string key) { }
        T Get<T>(string key, T def) => values.TryGetValue(key, out var v) && v is T t ? t : def;
        void Put(string key, object v) { values[key] = v; Changed(key); }

        public bool HasAttribute(string key) => values.ContainsKey(key);
        public void RemoveAttribute(string key) { if (values.Remove(key)) Changed(key); }
        public long GetLong(string key, long defaultValue = 0) => values.TryGetValue(key, out var v) ? v switch { long l => l, int i => i, _ => defaultValue } : defaultValue;
        public void SetLong(string key, long value) => Put(key, value);
        public int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) ? v switch { int i => i, long l => (int)l, _ => defaultValue } : defaultValue;
        public void SetInt(string key, int value) => Put(key, value);
        public float GetFloat(string key, float defaultValue = 0) => values.TryGetValue(key, out var v) ? v switch { float f => f, double d => (float)d, int i => i, _ => defaultValue } : defaultValue;
        public void SetFloat(string key, float value) => Put(key, value);
        public double GetDouble(string key, double defaultValue = 0) => values.TryGetValue(key, out var v) ? v switch { double d => d, float f => f, _ => defaultValue } : defaultValue;
        public void SetDouble(string key, double value) => Put(key, value);
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => Put(key, value);
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public void SetString(string key, string value) => Put(key, value);
        public ITreeAttribute GetTreeAttribute(string key) => Get<ITreeAttribute>(key, null);
        public void SetAttribute(string key, object value) => Put(key, value);

        public ITreeAttribute Clone()
        {
            var c = new TreeAttribute();
            CopyInto(c);
            return c;
        }

        public void CopyInto(TreeAttribute into)
        {
            foreach (var kv in values) into.values[kv.Key] = kv.Value is ITreeAttribute t ? t.Clone() : kv.Value;
        }

        /// <summary>True when both trees hold the same keys and values.</summary>
        public bool SameAs(TreeAttribute o) => o != null && o.values.Count == values.Count && values.All(kv => o.values.TryGetValue(kv.Key, out var v) && (kv.Value is TreeAttribute a ? a.SameAs(v as TreeAttribute) : Equals(kv.Value, v)));
    }

    public class SyncedTreeAttribute : TreeAttribute
    {
        readonly HashSet<string> dirty = new();
        protected override void Changed(string key) { lock (dirty) dirty.Add(key); }

        /// <summary>Copies the keys changed since the last call into the other side's tree, without marking them there.</summary>
        public void SyncChangesInto(SyncedTreeAttribute other)
        {
            string[] keys;
            lock (dirty) { keys = dirty.ToArray(); dirty.Clear(); }
            foreach (var k in keys)
            {
                if (values.TryGetValue(k, out var v)) other.values[k] = v is ITreeAttribute t ? t.Clone() : v;
                else other.values.Remove(k);
            }
        }

        public void ClearDirty() { lock (dirty) dirty.Clear(); }
    }

    /// <summary>Read-only view over a JSON token; a missing key gives an object whose Exists is false.</summary>
    public class JsonObject
    {
        public JToken Token { get; }
        public JsonObject(JToken token) { Token = token; }
        public bool Exists => Token != null && Token.Type != JTokenType.Null && Token.Type != JTokenType.Undefined;
        public JsonObject this[string key] => new JsonObject(Token is JObject o ? o[key] : null);

        public string AsString(string defaultValue = null) => Exists && Token.Type != JTokenType.Object && Token.Type != JTokenType.Array ? Token.ToString() : defaultValue;
        public float AsFloat(float defaultValue = 0) => Exists && (Token.Type == JTokenType.Float || Token.Type == JTokenType.Integer) ? (float)Token : defaultValue;
        public double AsDouble(double defaultValue = 0) => Exists && (Token.Type == JTokenType.Float || Token.Type == JTokenType.Integer) ? (double)Token : defaultValue;
        public int AsInt(int defaultValue = 0) => Exists && (Token.Type == JTokenType.Float || Token.Type == JTokenType.Integer) ? (int)(double)Token : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists && Token.Type == JTokenType.Boolean ? (bool)Token : defaultValue;
        /// <summary>
        /// The defaultDomain argument is ignored in this stub, so each element comes straight from
        /// ToObject&lt;T&gt;, unlike the game, which uses defaultDomain as the domain for asset
        /// codes in the array that name none.
        /// </summary>
        public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = null) => Exists && Token is JArray a ? a.Select(x => x.ToObject<T>()).ToArray() : defaultValue;
        public override string ToString() => Token?.ToString() ?? "";
    }
}
