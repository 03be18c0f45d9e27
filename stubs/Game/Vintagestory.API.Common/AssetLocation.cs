// Plain stand-in for the game's asset locations ("domain:path").
using System;

namespace Vintagestory.API.Common
{
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public const string GameDomain = "game";
        public string Domain;
        public string Path;
        public AssetLocation() { }
        public string ToShortString() => Domain == GameDomain ? Path : Domain + ":" + Path;
        /// <summary>
        /// Only the domain is lowercased in this stub. The game lowercases the whole code, path
        /// included.
        /// </summary>
        public AssetLocation(string code)
        {
            int i = code?.IndexOf(':') ?? -1;
            Domain = i > 0 ? code.Substring(0, i).ToLowerInvariant() : GameDomain;
            Path = i > 0 ? code.Substring(i + 1) : code;
        }
        public AssetLocation(string domain, string path) { Domain = domain ?? GameDomain; Path = path; }
        public static AssetLocation Create(string code, string defaultDomain = GameDomain) =>
            code.Contains(':') ? new AssetLocation(code) : new AssetLocation(defaultDomain, code);
        public AssetLocation CopyWithPathPrefixAndAppendixOnce(string prefix, string appendix) =>
            new AssetLocation(Domain, (Path.StartsWith(prefix) ? "" : prefix) + Path + (Path.EndsWith(appendix) ? "" : appendix));
        public string FirstCodePart() => Path?.Split('-')[0];
        public string CodePartsAfterSecond() { var p = Path.Split('-', 3); return p.Length > 2 ? p[2] : ""; }
        public bool BeginsWith(string domain, string partialPath) => Domain == domain && Path.StartsWith(partialPath);
        public bool PathStartsWith(string partialPath) => Path.StartsWith(partialPath);
        public bool EndsWith(string s) => Path.EndsWith(s);
        public AssetLocation Clone() => new AssetLocation(Domain, Path);
        public AssetLocation WithPathPrefix(string prefix) { Path = prefix + Path; return this; }
        public AssetLocation WithPathPrefixOnce(string prefix) { if (!Path.StartsWith(prefix)) Path = prefix + Path; return this; }
        public AssetLocation WithPathAppendix(string a) { Path += a; return this; }
        public AssetLocation WithPathAppendixOnce(string a) { if (!Path.EndsWith(a)) Path += a; return this; }
        public AssetLocation CopyWithPath(string path) => new AssetLocation(Domain, path);
        /// <summary>
        /// Only * works as a wildcard in this stub. The game also reads a path that starts with @
        /// as a regular expression.
        /// </summary>
        public bool WildCardMatch(AssetLocation other) => other != null && Domain == other.Domain &&
            System.Text.RegularExpressions.Regex.IsMatch(other.Path, "^" + System.Text.RegularExpressions.Regex.Escape(Path).Replace("\\*", ".*") + "$");
        public bool Valid => !string.IsNullOrEmpty(Path);
        public bool Equals(AssetLocation o) => o is not null && o.Domain == Domain && o.Path == Path;
        public override bool Equals(object obj) => obj is AssetLocation o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
        public static implicit operator AssetLocation(string code) => code == null ? null : new AssetLocation(code);
        public static implicit operator string(AssetLocation loc) => loc?.ToString();
    }
}
