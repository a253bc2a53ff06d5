using System;
using System.Windows.Forms;

namespace BridaTec.Launcher
{
    // Which version to install for each client file, plus the chosen theme.
    internal sealed class ClientEditChoice
    {
        public string Character { get; set; } = "new";
        public string InventoryShop { get; set; } = "new";
        public string Popups { get; set; } = "new";
        public string LobbyFrame { get; set; } = "new";
        public string Theme { get; set; } = "gold";
        public bool FromSite { get; set; }
        public string FetchError { get; set; }

        // True when at least one file wants the new version.
        public bool AnyNew
        {
            get
            {
                // The match ignores case, so "NEW" counts. Null or any other value counts as not
                // new.
                return string.Equals(Character, "new", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(InventoryShop, "new", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Popups, "new", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(LobbyFrame, "new", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Falls back to gold when no file wants the new version.
        public string EffectiveDownloadTheme
        {
            // All four files not "new" with Theme "blue" gives "gold".
            get { return AnyNew ? Theme : "gold"; }
        }
    }
}
