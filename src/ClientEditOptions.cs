/*
 * Turns launcher command-line arguments into settings for the client edit site, the pack source
 * and the update server, scanning left to right so a later flag can override an earlier one. URL
 * flags consume the next argument, gain a trailing slash and are ignored unless they form an
 * absolute URI. Flags that point at a non-default server set test mode, and a supplied update URL
 * turns the live update back on unless --skip-update also appeared.
 */
using System;

namespace BridaTec.Launcher
{
    // Command-line options for the client edit site, the pack source and the
    // update server.
    internal sealed class ClientEditOptions
    {
        public static readonly Uri DefaultLiveSiteUri = new Uri("http://203.0.113.10/");
        public static readonly Uri DefaultPreviewSiteUri = new Uri("http://203.0.113.10:28091/");

        public Uri SiteBaseUri { get; set; } = DefaultLiveSiteUri;
        public Uri PacksBaseUri { get; set; }
        public Uri UpdateServerUri { get; set; }
        public bool SkipLiveUpdate { get; set; }
        public bool IsTestMode { get; set; }
        public bool SyncOnly { get; set; }
        public bool FullSyncOnly { get; set; }
        /// <summary>
        /// Client edit is off only after --no-client-edit clears the site URI; a later
        /// --client-edit-test or --client-edit-url turns it back on.
        /// </summary>
        public bool Enabled { get { return SiteBaseUri != null; } }

        public static ClientEditOptions Parse(string[] args)
        {
            var result = new ClientEditOptions();
            if (args == null) return result;

            bool explicitSkipUpdate = false;
            for (int i = 0; i < args.Length; i++)
            {
                // Null entries become empty strings so none of the comparisons below match them.
                string arg = args[i] ?? "";
                if (arg.Equals("--client-edit-test", StringComparison.OrdinalIgnoreCase))
                {
                    result.SiteBaseUri = DefaultPreviewSiteUri;
                    result.SkipLiveUpdate = true;
                    result.IsTestMode = true;
                }
                else if (arg.Equals("--client-edit-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // The pre-increment consumes the value so it is not read again as a flag; a
                    // URL flag given last, with no value, matches no branch and is skipped.
                    string value = args[++i].Trim();
                    if (!value.EndsWith("/")) value += "/";
                    Uri uri;
                    // A malformed value is dropped without notice, leaving any earlier setting in
                    // place.
                    if (Uri.TryCreate(value, UriKind.Absolute, out uri))
                    {
                        result.SiteBaseUri = uri;
                        result.SkipLiveUpdate = true;
                        result.IsTestMode = true;
                    }
                }
                else if (arg.Equals("--update-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    string value = args[++i].Trim();
                    if (!value.EndsWith("/")) value += "/";
                    Uri uri;
                    if (Uri.TryCreate(value, UriKind.Absolute, out uri))
                    {
                        result.UpdateServerUri = uri;
                        result.IsTestMode = true;
                    }
                }
                else if (arg.Equals("--client-edit-packs-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    string value = args[++i].Trim();
                    if (!value.EndsWith("/")) value += "/";
                    Uri uri;
                    if (Uri.TryCreate(value, UriKind.Absolute, out uri))
                    {
                        result.PacksBaseUri = uri;
                    }
                }
                else if (arg.Equals("--skip-update", StringComparison.OrdinalIgnoreCase))
                {
                    // Recorded apart from SkipLiveUpdate so the final check can tell an explicit
                    // request from the skip that test flags set.
                    explicitSkipUpdate = true;
                    result.SkipLiveUpdate = true;
                    result.IsTestMode = true;
                }
                else if (arg.Equals("--no-client-edit", StringComparison.OrdinalIgnoreCase))
                {
                    result.SiteBaseUri = null;
                }
                else if (arg.Equals("--client-edit-sync-only", StringComparison.OrdinalIgnoreCase))
                {
                    result.SyncOnly = true;
                }
                else if (arg.Equals("--sync-only", StringComparison.OrdinalIgnoreCase))
                {
                    result.FullSyncOnly = true;
                }
            }

            // Example: "--client-edit-test --update-url X" ends with SkipLiveUpdate false because
            // this undoes the test flag's skip, while adding --skip-update anywhere keeps it true.
            if (result.UpdateServerUri != null && !explicitSkipUpdate)
            {
                result.SkipLiveUpdate = false;
            }

            return result;
        }
    }
}
