/*
 * Holds the outcome of a client edit sync: a version and theme for each of four client files, an
 * overall theme, two name lists and a summary text. Every version starts as "new" and every theme
 * as "gold".
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace BridaTec.Launcher
{
    internal sealed class ClientEditSyncResult
    {
        public bool FromSite { get; set; }
        public string Character { get; set; } = "new";
        public string InventoryShop { get; set; } = "new";
        public string Popups { get; set; } = "new";
        public string LobbyFrame { get; set; } = "new";
        public string Theme { get; set; } = "gold";
        // Per-file theme picks.
        public string CharacterTheme { get; set; } = "gold";
        public string InventoryShopTheme { get; set; } = "gold";
        public string PopupsTheme { get; set; } = "gold";
        public string LobbyFrameTheme { get; set; } = "gold";
        /// <summary>
        /// Both lists are get-only and start empty, so callers add to them instead of replacing
        /// them.
        /// </summary>
        public List<string> GoldFallbacks { get; } = new List<string>();
        public List<string> MissingPacks { get; } = new List<string>();
        public string Summary { get; set; } = "";
    }
}
