/*
 * Stand-in for the game: asset locations, the translation table, the serializer and the small
 * helpers that this mod's code calls, written from its calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Vintagestory.API.Common
{
    /// <summary>"domain:path"; a location without a domain is in the game's own domain.</summary>
    public class AssetLocation
    {
        public const string GameDomain = "game";
        public string Domain;
        public string Path;

        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath?.IndexOf(':') ?? -1;
            Domain = i > 0 ? domainAndPath.Substring(0, i).ToLowerInvariant() : GameDomain;
            Path = i >= 0 ? domainAndPath.Substring(i + 1) : domainAndPath ?? "";
        }

        public AssetLocation(string domain, string path) { Domain = string.IsNullOrEmpty(domain) ? GameDomain : domain.ToLowerInvariant(); Path = path; }

        public static AssetLocation Create(string domainAndPath, string defaultDomain = GameDomain) =>
            domainAndPath.Contains(':') ? new AssetLocation(domainAndPath) : new AssetLocation(defaultDomain, domainAndPath);

        public AssetLocation WithPathPrefixOnce(string prefix) => Path.StartsWith(prefix) ? this : new AssetLocation(Domain, prefix + Path);
        public AssetLocation WithPathAppendixOnce(string appendix) => Path.EndsWith(appendix) ? this : new AssetLocation(Domain, Path + appendix);
        public AssetLocation Clone() => new AssetLocation(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation a && a.Domain == Domain && a.Path == Path;
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
    }
}

namespace Vintagestory.API.Config
{
    /// <summary>The loaded translations; a key without a translation comes back as itself.</summary>
    public static class Lang
    {
        static readonly Dictionary<string, string> entries = new();

        public static void Clear() { lock (entries) entries.Clear(); }
        public static void Load(IDictionary<string, string> add) { lock (entries) foreach (var kv in add) entries[kv.Key] = kv.Value; }

        public static bool HasTranslation(string key) { lock (entries) return entries.ContainsKey(Full(key)); }

        public static string Get(string key, params object[] args) => GetL("en", key, args);

        /// <summary>
        /// The language code is never read, since there is only one table; the game's Lang.GetL
        /// looks the key up in the translations of the language it is given.
        /// </summary>
        public static string GetL(string langCode, string key, params object[] args)
        {
            string text;
            // a game key may itself hold a colon ("Durability: {0} / {1}")
            lock (entries) if (!entries.TryGetValue(Full(key), out text) && !entries.TryGetValue("game:" + key, out text)) return key;
            return args == null || args.Length == 0 ? text : string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args);
        }

        static string Full(string key) => key.Contains(':') ? key : "game:" + key;
    }

    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
        public const int DamageLogChatGroup = -5;
    }
}

namespace Vintagestory.API.Util
{
    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T data)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, data);
            return ms.ToArray();
        }

        public static T Deserialize<T>(byte[] data)
        {
            using var ms = new MemoryStream(data);
            return ProtoBuf.Serializer.Deserialize<T>(ms);
        }
    }

    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, params T[] more)
        {
            more ??= Array.Empty<T>();
            var r = new T[(array?.Length ?? 0) + more.Length];
            array?.CopyTo(r, 0);
            more.CopyTo(r, array?.Length ?? 0);
            return r;
        }
    }
}
