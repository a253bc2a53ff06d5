using System;
using System.IO;

namespace BridaTec.Launcher
{
    /// <summary>
    /// The region the player picked in the region menu, saved in the game folder.
    /// </summary>
    internal sealed class RegionSetting
    {
        private const string FileName = "launcher.region";
        private readonly string _path;

        public PlayRegion Current { get; private set; } = PlayRegion.Auto;

        public RegionSetting(string gameDir)
        {
            _path = Path.Combine(gameDir, FileName);
        }

        /// <summary>Nothing saved, or a value this build does not know, reads as Auto.</summary>
        public void Load()
        {
            PlayRegion region;
            Current = File.Exists(_path)
                && Enum.TryParse(File.ReadAllText(_path).Trim(), out region)
                && Enum.IsDefined(typeof(PlayRegion), region)
                ? region : PlayRegion.Auto;
        }

        /// <summary>Write errors reach the caller, which shows them.</summary>
        public void Save(PlayRegion region)
        {
            File.WriteAllText(_path, region.ToString());
            Current = region;
        }

        public static string ShortName(PlayRegion region)
        {
            switch (region)
            {
                case PlayRegion.Europe: return "EU";
                case PlayRegion.LatinAmerica: return "LatAm";
                default: return "Auto";
            }
        }
    }
}
