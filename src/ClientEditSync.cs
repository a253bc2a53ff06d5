/*
 * Decides, for each UI group, whether the game uses the classic or the new Lobby-B look and which
 * colour theme, then records that in the game's ini. FetchChoiceAsync asks the site's account
 * endpoint using Basic credentials; on any failure it reads the ini instead. ApplyChoiceAsync then
 * checks each group set to new: a pack manifest and every file it lists must exist. Missing
 * manifests are downloaded when a packs URL was given, and the group drops to gold or classic
 * otherwise. The resolved styles, themes and fallback lists travel in one ClientEditSyncResult,
 * which WriteIniClientEdit merges into the ini and LogFinal appends to a timestamped log in the
 * game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Syncs the user's Lobby-B Client Edit style choice (per group) from the site into
    /// the game. The site-stored choice is preferred over BridaTec.ini; the launcher persists it
    /// into BridaTec.ini's [clientedit] section.
    ///
    /// Files live at the game root: [clientedit] in BridaTec.ini.
    /// Loose files: BridaTec-lobby-b/&lt;theme&gt;/*. Archive blobs: _resources/*
    /// Unset keys = new; ini lobbyb=0 forces classic; a missing or incomplete
    /// BridaTec-lobby-b/packs/&lt;theme&gt;/&lt;group&gt;.pack falls back to gold new, then classic.
    /// </summary>
    internal sealed class ClientEditSync
    {
        /// <summary>
        /// UTF-8 without a byte-order mark, used by both the log appender and the ini writer so
        /// neither file gains a BOM prefix.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        public const string LogFileName = "BridaTec-launcher-clientedit.log";
        /// <summary>
        /// The four group keys; ReadIniClientEdit iterates this array when the legacy lobbyb=0
        /// switch forces groups to classic.
        /// </summary>
        public static readonly string[] GroupKeys = { "character", "inventoryshop", "popups", "lobbyframe" };

        private readonly Uri _siteBaseUri;
        /// <summary>
        /// Base address for downloading missing .pack manifests; when null, EnsurePackPresentAsync
        /// only checks the disk.
        /// </summary>
        private readonly Uri _packsBaseUri;
        private readonly string _gameDir;
        /// <summary>
        /// Shared by the account request and each pack download, so an unreachable site costs about
        /// three seconds per request before the offline or fallback path is taken.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);

        public ClientEditSync(Uri siteBaseUri, string gameDir, Uri packsBaseUri = null)
        {
            _siteBaseUri = siteBaseUri;
            _gameDir = gameDir;
            _packsBaseUri = packsBaseUri;
        }

        /// <summary>Theme from the local [clientedit] section in BridaTec.ini (instant, no network).</summary>
        public static string PeekLocalDownloadTheme(string gameDir)
        {
            // Any read error, such as a locked or unreadable ini, yields gold, so callers always
            // get a theme name.
            try
            {
                string iniPath = Path.Combine(gameDir, "BridaTec.ini");
                // Without a [clientedit] section the stored theme is ignored and gold is returned,
                // even if [console] lobbyb exists.
                if (!HasClientEditSection(iniPath))
                {
                    return "gold";
                }
                Dictionary<string, string> local = ReadIniClientEdit(iniPath);
                // The theme only matters when at least one group is new; if all four are classic,
                // including through lobbyb=0, gold is reported. Example: character=classic,
                // popups=new, theme=red gives red.
                bool any = local["character"] == "new" || local["inventoryshop"] == "new"
                    || local["popups"] == "new" || local["lobbyframe"] == "new";
                return any ? local["theme"] : "gold";
            }
            catch
            {
                return "gold";
            }
        }

        /// <summary>Fetch the site-stored choice (account first), falling back to BridaTec.ini.
        /// No file writes.</summary>
        public async Task<ClientEditChoice> FetchChoiceAsync(string username, string password)
        {
            string iniPath = Path.Combine(_gameDir, "BridaTec.ini");

            // fetched stays null on every failure path, and that null, not fetchError, is what
            // selects the offline result below.
            Dictionary<string, string> fetched = null;
            string fetchedTheme = "gold";
            string fetchError = null;
            // Both values must be non-empty; otherwise no request is made and the recorded reason
            // is no credentials.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                try
                {
                    // Relative resolution keeps the base path only up to its last '/'. A base path
                    // of /site/ gives /site/api/account/client-edit, while /site gives
                    // /api/account/client-edit.
                    Uri uri = new Uri(_siteBaseUri, "api/account/client-edit");
                    // A new HttpClient per call, disposed with the request; the timeout covers the
                    // whole send.
                    using (HttpClient http = new HttpClient { Timeout = RequestTimeout })
                    using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        // Basic authorization is the Base64 of the UTF-8 bytes of user:password;
                        // for example, user a and password b become YTpi.
                        string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
                        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
                        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        using (HttpResponseMessage resp = await http.SendAsync(req))
                        {
                            if (resp.IsSuccessStatusCode)
                            {
                                string body = await resp.Content.ReadAsStringAsync();
                                // JavaScriptSerializer maps the JSON members onto ApiResponse
                                // properties by name. A body that is not JSON throws and lands in
                                // the catch, while a JSON null or an absent groups object takes
                                // the unreadable branch.
                                ApiResponse parsed = new JavaScriptSerializer().Deserialize<ApiResponse>(body);
                                if (parsed != null && parsed.groups != null)
                                {
                                    // Each group is normalized so that only classic stays classic;
                                    // a missing, empty or unknown value becomes new. The
                                    // dictionary ignores key case, like the ini reader's.
                                    fetched = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                    {
                                        { "character", NormalizeStyle(parsed.groups.character) },
                                        { "inventoryshop", NormalizeStyle(parsed.groups.inventoryshop) },
                                        { "popups", NormalizeStyle(parsed.groups.popups) },
                                        { "lobbyframe", NormalizeStyle(parsed.groups.lobbyframe) }
                                    };
                                    // An absent or unrecognised theme becomes gold.
                                    fetchedTheme = NormalizeTheme(parsed.theme);
                                }
                                else
                                {
                                    fetchError = "unreadable JSON response";
                                }
                            }
                            else
                            {
                                // Only the numeric status is kept; for example, a 401 response is
                                // recorded as HTTP 401.
                                fetchError = "HTTP " + (int)resp.StatusCode;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts, connection errors and deserialization exceptions all end here;
                    // only the exception type name and message are kept for the log.
                    fetchError = ex.GetType().Name + ": " + ex.Message;
                }
            }
            else
            {
                fetchError = "no credentials";
            }

            // The offline choice carries the ini values, which ReadIniClientEdit defaults to new
            // and gold when the file or keys are absent. It also carries the failure reason that
            // ApplyChoiceAsync logs.
            if (fetched == null)
            {
                // Offline - show the saved local settings.
                Dictionary<string, string> local = ReadIniClientEdit(iniPath);
                ClientEditChoice offline = new ClientEditChoice();
                offline.FromSite = false;
                offline.FetchError = fetchError;
                offline.Character = local["character"];
                offline.InventoryShop = local["inventoryshop"];
                offline.Popups = local["popups"];
                offline.LobbyFrame = local["lobbyframe"];
                offline.Theme = local["theme"];
                return offline;
            }

            // For a site choice FetchError is not assigned, and FromSite=true makes
            // ApplyChoiceAsync rewrite the ini unconditionally.
            ClientEditChoice choice = new ClientEditChoice();
            choice.FromSite = true;
            choice.Character = fetched["character"];
            choice.InventoryShop = fetched["inventoryshop"];
            choice.Popups = fetched["popups"];
            choice.LobbyFrame = fetched["lobbyframe"];
            choice.Theme = fetchedTheme;
            return choice;
        }

        /// <summary>Apply a choice: resolve each group's pack with the gold-new then classic
        /// fallback, persist BridaTec.ini, and log. Offline, the ini is written only when the
        /// [clientedit] section is missing or a pack fell back.</summary>
        public async Task<ClientEditSyncResult> ApplyChoiceAsync(ClientEditChoice choice)
        {
            // r collects the styles being resolved, plus the GoldFallbacks and MissingPacks lists
            // that ResolveGroupPackAsync appends to. Those lists decide the offline ini write, the
            // summary wording and the final log line.
            ClientEditSyncResult r = new ClientEditSyncResult();
            string iniPath = Path.Combine(_gameDir, "BridaTec.ini");
            // Used only as the source label in the final log line.
            string source = choice.FromSite ? "site" : "offline";

            if (!choice.FromSite)
            {
                Log("clientedit: site sync unavailable (" + choice.FetchError + "); keeping existing local [clientedit] in BridaTec.ini");
                // Checked before pack resolution and any write, since WriteIniClientEdit would
                // create the section and hide whether it had existed.
                bool hasSection = HasClientEditSection(iniPath);
                r.FromSite = false;
                r.Character = choice.Character;
                r.InventoryShop = choice.InventoryShop;
                r.Popups = choice.Popups;
                r.LobbyFrame = choice.LobbyFrame;
                r.Theme = choice.Theme;

                // Pack resolution still runs offline and can still download packs when a packs URL
                // is set; only the account request failed.
                await ApplyPackFallbackAsync(r);

                // Example: the section is present and every new group's pack verifies, so the ini
                // is left untouched. A missing section, or any gold or classic fallback, rewrites
                // it so the ini reflects what was actually applied.
                if (!hasSection
                    || r.MissingPacks.Count > 0
                    || r.GoldFallbacks.Count > 0)
                {
                    // Offline paths still normalize when needed (fallback, missing section).
                    WriteIniClientEdit(iniPath, r);
                }

                r.Summary = BuildSummary(r, true);
                LogFinal(r, source);
                return r;
            }

            r.FromSite = true;
            r.Character = choice.Character;
            r.InventoryShop = choice.InventoryShop;
            r.Popups = choice.Popups;
            r.LobbyFrame = choice.LobbyFrame;
            r.Theme = choice.Theme;

            // Fallbacks are resolved before writing, so the ini records resolved styles and
            // per-group _theme pins rather than the raw site values.
            await ApplyPackFallbackAsync(r);
            WriteIniClientEdit(iniPath, r);

            r.Summary = BuildSummary(r, false);
            LogFinal(r, source);
            return r;
        }

        /// <summary>Silent sync - fetch (or offline) then apply without UI.</summary>
        public async Task<ClientEditSyncResult> SyncAsync(string username, string password)
        {
            ClientEditChoice choice = await FetchChoiceAsync(username, password);
            return await ApplyChoiceAsync(choice);
        }

        /// <summary>
        /// Checks both fallback lists first, then gold only, then classic only. Online with no
        /// fallbacks, it lists the four styles and the theme. Example: theme red with popups
        /// falling back to gold gives "Client Edit synced (missing red pack -&gt; gold New:
        /// popups)".
        /// </summary>
        private static string BuildSummary(ClientEditSyncResult r, bool offline)
        {
            string lead = offline ? "Offline fallback" : "Client Edit synced";
            if (r.MissingPacks.Count > 0 && r.GoldFallbacks.Count > 0)
            {
                return lead + " (gold fallback: " + string.Join(", ", r.GoldFallbacks)
                    + "; classic fallback: " + string.Join(", ", r.MissingPacks) + ")";
            }
            if (r.GoldFallbacks.Count > 0)
            {
                return lead + " (missing " + r.Theme + " pack -> gold New: " + string.Join(", ", r.GoldFallbacks) + ")";
            }
            if (r.MissingPacks.Count > 0)
            {
                return lead + " (pack fallback to classic: " + string.Join(", ", r.MissingPacks) + ")";
            }
            if (!offline)
            {
                return "Client Edit synced ("
                    + r.Character + "/" + r.InventoryShop + "/" + r.Popups + "/" + r.LobbyFrame
                    + ", " + r.Theme + ")";
            }
            return "Offline fallback: using saved local Client Edit settings";
        }

        /// <summary>
        /// Groups are resolved one after another in the order character, inventoryshop, popups,
        /// lobbyframe, so both fallback lists fill in that order. Each call replaces the group's
        /// style with the resolved style and sets its per-group theme.
        /// </summary>
        private async Task ApplyPackFallbackAsync(ClientEditSyncResult r)
        {
            (r.Character, r.CharacterTheme) = await ResolveGroupPackAsync("character", r.Character, r.Theme, r.GoldFallbacks, r.MissingPacks);
            (r.InventoryShop, r.InventoryShopTheme) = await ResolveGroupPackAsync("inventoryshop", r.InventoryShop, r.Theme, r.GoldFallbacks, r.MissingPacks);
            (r.Popups, r.PopupsTheme) = await ResolveGroupPackAsync("popups", r.Popups, r.Theme, r.GoldFallbacks, r.MissingPacks);
            (r.LobbyFrame, r.LobbyFrameTheme) = await ResolveGroupPackAsync("lobbyframe", r.LobbyFrame, r.Theme, r.GoldFallbacks, r.MissingPacks);
        }

        /// <summary>
        /// A presence check on marker images, run before any manifest is opened; a false result
        /// rejects the theme and group without reading the pack.
        /// </summary>
        private bool HasRequiredLooseMarker(string theme, string group)
        {
            string looseRoot = Path.Combine(_gameDir, "BridaTec-lobby-b");
            // Gold keeps its images directly in BridaTec-lobby-b, while other themes use a
            // subfolder named after the theme. popups needs both images there and lobbyframe needs
            // the board image. The remaining groups accept the community image in either folder.
            if (theme == "gold")
            {
                return File.Exists(Path.Combine(looseRoot, "shell-community.png"));
            }
            string themeDir = Path.Combine(looseRoot, theme);
            if (group == "popups")
            {
                return File.Exists(Path.Combine(themeDir, "shell-community.png"))
                    && File.Exists(Path.Combine(themeDir, "BridaTec-esc-shield.png"));
            }
            if (group == "lobbyframe")
            {
                return File.Exists(Path.Combine(themeDir, "shell-ranked-board.png"));
            }
            // Example: theme red with only BridaTec-lobby-b/shell-community.png passes for
            // character and inventoryshop but fails for popups and lobbyframe.
            return File.Exists(Path.Combine(looseRoot, "shell-community.png"))
                || File.Exists(Path.Combine(themeDir, "shell-community.png"));
        }

        /// <summary>
        /// Accepts a pack only when the marker check passes, the file parses as a manifest, and
        /// every listed loose file and archive blob exists. Any exception, including malformed
        /// JSON, is logged by type name and gives false.
        /// </summary>
        private bool VerifyPackFilesOnDisk(string fullPack, string theme, string group)
        {
            if (!HasRequiredLooseMarker(theme, group))
            {
                return false;
            }
            try
            {
                // The .pack file is a JSON manifest; only its looseFiles and blobs lists are
                // consulted, and its own group and theme fields are not read.
                string json = File.ReadAllText(fullPack, Encoding.UTF8);
                PackManifest manifest = new JavaScriptSerializer().Deserialize<PackManifest>(json);
                // A JSON null yields no manifest and fails, while an empty object passes with
                // nothing to check.
                if (manifest == null)
                {
                    return false;
                }
                string looseRoot = Path.Combine(_gameDir, "BridaTec-lobby-b");
                if (manifest.looseFiles != null)
                {
                    foreach (string rel in manifest.looseFiles)
                    {
                        if (string.IsNullOrWhiteSpace(rel))
                        {
                            continue;
                        }
                        // looseFiles entries are relative to BridaTec-lobby-b and written with '/'
                        // separators. Blobs below are relative to _resources and are only trimmed.
                        // Blank entries are skipped and a null list checks nothing.
                        if (!File.Exists(Path.Combine(looseRoot, rel.Replace('/', Path.DirectorySeparatorChar))))
                        {
                            Log("clientedit: missing loose file for " + theme + "/" + group + ": BridaTec-lobby-b/" + rel);
                            return false;
                        }
                    }
                }
                string resourcesDir = Path.Combine(_gameDir, "_resources");
                if (manifest.blobs != null)
                {
                    foreach (string rel in manifest.blobs)
                    {
                        if (string.IsNullOrWhiteSpace(rel))
                        {
                            continue;
                        }
                        // Unlike loose entries, separators are not converted; Trim only removes
                        // surrounding whitespace. Example: " ui/a.bin " checks
                        // _resources/ui/a.bin.
                        if (!File.Exists(Path.Combine(resourcesDir, rel.Trim())))
                        {
                            Log("clientedit: missing archive blob for " + theme + "/" + group + ": _resources/" + rel);
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("clientedit: could not verify pack " + theme + "/" + group + ".pack (" + ex.GetType().Name + ")");
                return false;
            }
        }

        /// <summary>Pack present with every listed client file on disk.</summary>
        private async Task<bool> EnsurePackPresentAsync(string theme, string group)
        {
            // Example: theme red and group popups give
            // <game>/BridaTec-lobby-b/packs/red/popups.pack.
            string rel = Path.Combine("BridaTec-lobby-b", "packs", theme, group + ".pack");
            string fullPack = Path.Combine(_gameDir, rel);
            // A zero-length file counts as absent and is overwritten by a download when a packs
            // URL exists. A non-empty file is verified with no network call, and its verdict is
            // final even when it fails.
            if (File.Exists(fullPack) && new FileInfo(fullPack).Length > 0)
            {
                return VerifyPackFilesOnDisk(fullPack, theme, group);
            }

            if (_packsBaseUri != null)
            {
                try
                {
                    // Resolved against the packs base like the account URL; a base path ending in
                    // /packs/ gives /packs/red/popups.pack.
                    Uri uri = new Uri(_packsBaseUri, theme + "/" + group + ".pack");
                    using (HttpClient http = new HttpClient { Timeout = RequestTimeout })
                    using (HttpResponseMessage resp = await http.GetAsync(uri))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            byte[] bytes = await resp.Content.ReadAsByteArrayAsync();
                            // An empty body is treated like a failed download and nothing is
                            // written.
                            if (bytes.Length > 0)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(fullPack));
                                // The bytes are saved before verification, so a pack whose listed
                                // files are absent stays on disk and is checked locally on the
                                // next run without re-downloading.
                                File.WriteAllBytes(fullPack, bytes);
                                Log(string.Format("clientedit: fetched {0}/{1}.pack ({2} bytes)", theme, group, bytes.Length));
                                return VerifyPackFilesOnDisk(fullPack, theme, group);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Network errors, timeouts and file write failures are logged by exception
                    // type and end in false.
                    Log("clientedit: pack fetch failed for " + theme + "/" + group + ".pack (" + ex.GetType().Name + ")");
                }
            }

            // Reached on a non-success status, an empty body, a caught exception, or when no packs
            // base was given.
            return false;
        }

        /// <summary>
        /// Returns the style to use and the theme it resolved against. Example: lobbyframe wanted
        /// new with theme blue. If the blue pack verifies, the result is (new, blue). Otherwise, if
        /// gold verifies, it is (new, gold) and lobbyframe joins goldFallbacks. Otherwise it is
        /// (classic, gold) and lobbyframe joins classicFallbacks.
        /// </summary>
        private async Task<(string style, string theme)> ResolveGroupPackAsync(
            string group,
            string wantedStyle,
            string theme,
            List<string> goldFallbacks,
            List<string> classicFallbacks)
        {
            // Anything but new (ignoring case) resolves to classic without touching the disk, and
            // such groups are never listed as fallbacks.
            if (!string.Equals(wantedStyle, "new", StringComparison.OrdinalIgnoreCase))
            {
                return ("classic", "gold");
            }

            // A non-gold theme gets two tiers, the chosen theme then gold, before classic.
            if (!string.Equals(theme, "gold", StringComparison.OrdinalIgnoreCase))
            {
                if (await EnsurePackPresentAsync(theme, group))
                {
                    return ("new", theme);
                }
                Log("clientedit: pack missing for " + group + " (BridaTec-lobby-b/packs/" + theme + "/" + group + ".pack) -> falling back to gold new");
                if (await EnsurePackPresentAsync("gold", group))
                {
                    goldFallbacks.Add(group);
                    return ("new", "gold");
                }
                classicFallbacks.Add(group);
                Log("clientedit: gold pack also missing for " + group + " (BridaTec-lobby-b/packs/gold/" + group + ".pack) -> falling back to classic");
                return ("classic", "gold");
            }

            // With gold chosen there is only one tier, so a failed gold pack goes straight to
            // classic and is not counted as a gold fallback.
            if (await EnsurePackPresentAsync("gold", group))
            {
                return ("new", "gold");
            }
            classicFallbacks.Add(group);
            Log("clientedit: pack missing for " + group + " (BridaTec-lobby-b/packs/gold/" + group + ".pack) -> falling back to classic");
            return ("classic", "gold");
        }

        /// <summary>
        /// Writes one line with each group's style and resolved theme, for example popups=new(gold)
        /// after a red choice fell back, followed by the source and both fallback lists, or none.
        /// </summary>
        private void LogFinal(ClientEditSyncResult r, string source)
        {
            string gold = r.GoldFallbacks.Count == 0 ? "none" : string.Join(",", r.GoldFallbacks);
            string missing = r.MissingPacks.Count == 0 ? "none" : string.Join(",", r.MissingPacks);
            Log("clientedit: applied"
                + " character=" + r.Character + "(" + r.CharacterTheme + ")"
                + " inventoryshop=" + r.InventoryShop + "(" + r.InventoryShopTheme + ")"
                + " popups=" + r.Popups + "(" + r.PopupsTheme + ")"
                + " lobbyframe=" + r.LobbyFrame + "(" + r.LobbyFrameTheme + ")"
                + " theme=" + r.Theme
                + " (source=" + source + ", gold_fallbacks=" + gold + ", classic_fallbacks=" + missing + ")");
        }

        /// <summary>
        /// Appends a UTC-stamped line. The empty catch means logging failures, such as a locked
        /// file or an absent folder, never interrupt sync.
        /// </summary>
        private void Log(string line)
        {
            try
            {
                string path = Path.Combine(_gameDir, LogFileName);
                string stamp = string.Format("{0:yyyy-MM-ddTHH:mm:ssZ} {1}{2}", DateTime.UtcNow, line, Environment.NewLine);
                File.AppendAllText(path, stamp, Utf8NoBom);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches a header line ignoring case and outer whitespace, so " [ClientEdit] " counts. "[
        /// clientedit ]" does not, because inner spaces are not trimmed here, unlike in
        /// ReadIniClientEdit.
        /// </summary>
        public static bool HasClientEditSection(string iniPath)
        {
            if (!File.Exists(iniPath))
            {
                return false;
            }
            foreach (string line in File.ReadAllLines(iniPath, Encoding.UTF8))
            {
                string t = line.Trim();
                if (t.Equals("[clientedit]", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts from defaults of new for every group and gold for the theme, so an absent file or
        /// absent keys read as new and gold.
        /// </summary>
        public static Dictionary<string, string> ReadIniClientEdit(string iniPath)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "character", "new" },
                { "inventoryshop", "new" },
                { "popups", "new" },
                { "lobbyframe", "new" },
                { "theme", "gold" }
            };

            if (!File.Exists(iniPath))
            {
                return result;
            }

            // legacyLobbyB holds the last [console] lobbyb value seen; wrote tracks which group
            // keys [clientedit] set explicitly.
            string legacyLobbyB = null;
            string section = "";
            HashSet<string> wrote = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string[] lines = File.ReadAllLines(iniPath, Encoding.UTF8);
            foreach (string line in lines)
            {
                string trim = line.Trim();
                if (trim.StartsWith("[") && trim.EndsWith("]"))
                {
                    // The name between the brackets is trimmed, so "[ clientedit ]" also opens the
                    // section here.
                    section = trim.Substring(1, trim.Length - 2).Trim();
                    continue;
                }
                int eq = trim.IndexOf('=');
                // Lines with no '=', or with '=' as their first character, are skipped.
                if (eq <= 0)
                {
                    continue;
                }
                string key = trim.Substring(0, eq).Trim();
                string value = trim.Substring(eq + 1).Trim();

                if (section.Equals("console", StringComparison.OrdinalIgnoreCase)
                    && key.Equals("lobbyb", StringComparison.OrdinalIgnoreCase))
                {
                    legacyLobbyB = value;
                    continue;
                }

                // Only the five default keys are taken; extra keys such as character_theme fail
                // the ContainsKey check. A repeated key keeps its last value.
                if (section.Equals("clientedit", StringComparison.OrdinalIgnoreCase)
                    && result.ContainsKey(key))
                {
                    result[key] = key.Equals("theme", StringComparison.OrdinalIgnoreCase)
                        ? NormalizeTheme(value)
                        : NormalizeStyle(value);
                    wrote.Add(key);
                }
            }

            // Only the exact string 0 counts. lobbyb=0 makes every group classic unless
            // [clientedit] names that group. Example: lobbyb=0 with popups=new gives popups new
            // and the other three classic, whatever order the sections appear in.
            if (legacyLobbyB == "0")
            {
                foreach (string key in GroupKeys)
                {
                    if (!wrote.Contains(key))
                    {
                        result[key] = "classic";
                    }
                }
            }

            return result;
        }

        /// <summary>Persist synced values under [clientedit]; keep [console] lobbyb as a legacy mirror.</summary>
        public static void WriteIniClientEdit(string iniPath, ClientEditSyncResult cfg)
        {
            List<string> lines;
            // With no file, output starts from a bare [console] header so that lobbyb is written
            // under it.
            if (!File.Exists(iniPath))
            {
                lines = new List<string>();
                lines.Add("[console]");
            }
            else
            {
                lines = new List<string>(File.ReadAllLines(iniPath, Encoding.UTF8));
            }

            // The legacy mirror is 1 when any group is exactly new and 0 otherwise, which matches
            // the lower-case values produced by the resolver.
            string lobbyB = cfg.Character == "new" || cfg.InventoryShop == "new"
                || cfg.Popups == "new" || cfg.LobbyFrame == "new" ? "1" : "0";
            Dictionary<string, string> desired = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "character", cfg.Character },
                { "inventoryshop", cfg.InventoryShop },
                { "popups", cfg.Popups },
                { "lobbyframe", cfg.LobbyFrame },
                { "theme", cfg.Theme }
            };
            // A group that is "new" but resolved to a theme other than the chosen one (for
            // example a gold fallback) gets its actual theme pinned in a per-group _theme key.
            (string key, string style, string actual)[] rememberedIntent = new[]
            {
                ("character_theme", cfg.Character, cfg.CharacterTheme),
                ("inventoryshop_theme", cfg.InventoryShop, cfg.InventoryShopTheme),
                ("popups_theme", cfg.Popups, cfg.PopupsTheme),
                ("lobbyframe_theme", cfg.LobbyFrame, cfg.LobbyFrameTheme)
            };
            // owned holds all four _theme keys, so an existing pin is removed whenever it is not
            // re-added to desired. Example: theme red with popups on gold writes
            // popups_theme=gold; a later write where popups resolved to red drops that line.
            HashSet<string> owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string key, string style, string actual) in rememberedIntent)
            {
                owned.Add(key);
                if (style == "new" && !string.Equals(actual, cfg.Theme, StringComparison.OrdinalIgnoreCase))
                {
                    desired[key] = actual;
                }
            }
            // One pass copies lines, replacing lobbyb inside [console] and owned keys inside
            // [clientedit], and appends any still-unwritten keys when a section ends.
            List<string> outLines = new List<string>(lines.Count + 12);
            bool inConsole = false;
            bool inClientEdit = false;
            bool wroteLobbyB = false;
            HashSet<string> wroteClientEdit = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string[] writeOrder = new string[] { "character", "inventoryshop", "popups", "lobbyframe", "theme",
                "character_theme", "inventoryshop_theme", "popups_theme", "lobbyframe_theme" };

            // Appends, in writeOrder, every desired key not yet written in this pass. Because
            // wroteClientEdit persists, a second [clientedit] section only receives keys the first
            // one lacked.
            void FlushClientEdit()
            {
                foreach (string key in writeOrder)
                {
                    if (desired.ContainsKey(key) && !wroteClientEdit.Contains(key))
                    {
                        outLines.Add(key + "=" + desired[key]);
                        wroteClientEdit.Add(key);
                    }
                }
            }

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                string trim = line.Trim();
                if (trim.StartsWith("[") && trim.EndsWith("]"))
                {
                    // Leaving a [console] section that had no lobbyb line inserts one at its end,
                    // just before the next header.
                    if (inConsole && !wroteLobbyB)
                    {
                        outLines.Add("lobbyb=" + lobbyB);
                        wroteLobbyB = true;
                    }
                    // Leaving [clientedit] flushes the keys it lacked, so they stay inside that
                    // section instead of landing after the next header.
                    if (inClientEdit)
                    {
                        FlushClientEdit();
                    }
                    string name = trim.Substring(1, trim.Length - 2).Trim();
                    inConsole = name.Equals("console", StringComparison.OrdinalIgnoreCase);
                    inClientEdit = name.Equals("clientedit", StringComparison.OrdinalIgnoreCase);
                    outLines.Add(line);
                    continue;
                }
                int eq = trim.IndexOf('=');
                if (eq > 0)
                {
                    string key = trim.Substring(0, eq).Trim();
                    // Every lobbyb line in [console] is rewritten, so duplicates all receive the
                    // same value.
                    if (inConsole && key.Equals("lobbyb", StringComparison.OrdinalIgnoreCase))
                    {
                        outLines.Add("lobbyb=" + lobbyB);
                        wroteLobbyB = true;
                        continue;
                    }
                    if (inClientEdit && (desired.ContainsKey(key) || owned.Contains(key)))
                    {
                        // The first occurrence of a desired key is replaced in place, and later
                        // duplicates are dropped.
                        if (desired.ContainsKey(key) && !wroteClientEdit.Contains(key))
                        {
                            outLines.Add(key + "=" + desired[key]);
                            wroteClientEdit.Add(key);
                        }
                        // Owned keys not in desired (a _theme pin no longer needed) are dropped
                        // rather than written.
                        continue;
                    }
                }
                outLines.Add(line);
            }

            // Applies the same end-of-section handling when the file ends inside [console] or
            // [clientedit].
            if (inConsole && !wroteLobbyB)
            {
                outLines.Add("lobbyb=" + lobbyB);
                wroteLobbyB = true;
            }
            if (inClientEdit)
            {
                FlushClientEdit();
            }
            // No [console] section was seen, so one is appended with the mirror value.
            if (!wroteLobbyB)
            {
                outLines.Add("[console]");
                outLines.Add("lobbyb=" + lobbyB);
            }

            // Nothing was written under [clientedit] only when the section was absent, because an
            // existing section is always flushed with all five base keys. In that case a blank
            // line, the header and all desired keys are appended.
            if (wroteClientEdit.Count == 0)
            {
                outLines.Add("");
                outLines.Add("[clientedit]");
                FlushClientEdit();
            }

            // Rewrites the whole file as UTF-8 without a BOM, joined with the platform newline
            // plus a trailing one, so the original line endings are not kept.
            File.WriteAllText(iniPath, string.Join(Environment.NewLine, outLines) + Environment.NewLine, Utf8NoBom);
        }

        /// <summary>
        /// Only classic (any case, trimmed) stays classic; null, empty and unknown values all mean
        /// new.
        /// </summary>
        private static string NormalizeStyle(string value)
        {
            string v = (value ?? "").Trim();
            if (string.Equals(v, "classic", StringComparison.OrdinalIgnoreCase))
            {
                return "classic";
            }
            return "new";
        }

        /// <summary>
        /// Lower-cases the value and checks it against the six non-gold names; anything else,
        /// including gold itself, returns gold. Example: " Rose-Pearl " gives rose-pearl.
        /// </summary>
        private static string NormalizeTheme(string value)
        {
            string v = (value ?? "").Trim().ToLowerInvariant();
            switch (v)
            {
                case "blue":
                case "orange":
                case "red":
                case "celadon":
                case "graphite":
                case "rose-pearl":
                    return v;
                default:
                    return "gold";
            }
        }

        /// <summary>
        /// Shape of the account endpoint's JSON; version and updatedAt are deserialized but never
        /// read by this class.
        /// </summary>
        private sealed class ApiResponse
        {
            public int version { get; set; }
            public ApiGroups groups { get; set; }
            public string theme { get; set; }
            public string updatedAt { get; set; }
        }

        private sealed class ApiGroups
        {
            public string character { get; set; }
            public string inventoryshop { get; set; }
            public string popups { get; set; }
            public string lobbyframe { get; set; }
        }

        /// <summary>
        /// Contents of a .pack file: looseFiles are relative to BridaTec-lobby-b and blobs are
        /// relative to _resources.
        /// </summary>
        private sealed class PackManifest
        {
            public string group { get; set; }
            public string theme { get; set; }
            public List<string> looseFiles { get; set; }
            public List<string> blobs { get; set; }
        }
    }
}
