using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BridaTec.Launcher
{
    /// <summary>
    /// The update server's manifest.json: the auth server the game logs in to, the
    /// launcher build (may be null) and every game file.
    /// </summary>
    internal sealed class Manifest
    {
        public string AuthServer { get; set; }
        public ManifestFile Launcher { get; set; }
        public List<ManifestFile> Files { get; set; }

        public static Manifest Parse(string json)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Manifest>(json);
        }
    }

    /// <summary>
    /// One file of the manifest. Short names keep a manifest of many thousand files small.
    /// </summary>
    internal sealed class ManifestFile
    {
        /// <summary>Path relative to the game folder, with '/' separators.</summary>
        public string P { get; set; }
        /// <summary>SHA-256 of the file as lowercase hex.</summary>
        public string H { get; set; }
        /// <summary>Size in bytes.</summary>
        public long S { get; set; }
        /// <summary>Keep: fetched only when missing, the player's copy is never replaced.</summary>
        public bool K { get; set; }
        /// <summary>Theme the file belongs to; empty for files every theme needs.</summary>
        public string T { get; set; }

        public bool MatchesTheme(string theme)
        {
            return string.IsNullOrEmpty(T) || string.Equals(T, theme, StringComparison.OrdinalIgnoreCase);
        }
    }
}
