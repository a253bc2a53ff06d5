/*
 * Holds the fields of a start-error card and a catalogue mapping S4R codes to title, sentence and
 * hint. FromCode fills a card from that catalogue: an empty code becomes S4R-4005 and an unknown
 * code takes the S4R-4103 text. FromProcessExit picks the code, token and timestamp from a startup
 * breadcrumb's status, or from the process exit code when there is no usable breadcrumb.
 * MetadataLine and ClipboardSummary turn a card into text. PrelaunchCodeForLoginError maps login
 * error text to a code by keywords.
 */
using System;
using System.Collections.Generic;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Error-card fields and user-friendly catalogue (dialog with codes S4R-xxxx).
    /// </summary>
    internal sealed class StartupFaultCardInfo
    {
        /// <summary>
        /// These defaults match the S4R-4005 catalogue entry, so a card built without FromCode
        /// shows that text.
        /// </summary>
        public string Code { get; set; } = "S4R-4005";
        public string Title { get; set; } = "CLOSED UNEXPECTEDLY";
        public string Sentence { get; set; } = "The game closed unexpectedly during startup.";
        public string Hint { get; set; } = "Check antivirus quarantine or send BridaTec.log.";

        public const string SupportPrompt = "Still stuck? Open a support ticket with a screenshot.";
        public string Token { get; set; } = "";
        public string Timestamp { get; set; } = "";
        public string Phase { get; set; } = "";
        public string Fault { get; set; } = "";
        public string LogPath { get; set; } = "";
        /// <summary>
        /// FromProcessExit sets this only for breadcrumbs whose status is "error".
        /// </summary>
        public bool DisplayedInGame { get; set; }

        /// <summary>
        /// Keys are compared ignoring case, so "s4r-1001" finds the S4R-1001 entry. Item1 is the
        /// title, Item2 the sentence and Item3 the hint.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, string, string>> Catalogue =
            new Dictionary<string, Tuple<string, string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "S4R-1001", Tuple.Create("FILES MISSING", "Game files are missing or unreadable.", "Run the launcher to repair them.") },
                { "S4R-1002", Tuple.Create("RESOURCE READ FAILED", "Failed to read a game resource file.", "Run the launcher to verify files or check antivirus.") },
                { "S4R-1004", Tuple.Create("UPDATE FAILED", "Could not sync game files from the server.", "Check your connection and press START again.") },
                { "S4R-1005", Tuple.Create("UNSUPPORTED CLIENT", "Unsupported S4Client.exe build detected.", "Run the launcher to restore the official client.") },
                { "S4R-2001", Tuple.Create("AUTH SERVER UNREACHABLE", "Could not reach the authentication server.", "Check your connection or firewall (port 28002).") },
                { "S4R-2002", Tuple.Create("LOGIN TIMED OUT", "The authentication server did not respond.", "Wait a moment and press START again.") },
                { "S4R-2003", Tuple.Create("LOGIN REJECTED", "Incorrect username or password.", "Check your credentials in the launcher and retry.") },
                { "S4R-2004", Tuple.Create("LOGIN FAILED", "Your sign-in ticket expired.", "Close this window and press START again.") },
                { "S4R-2005", Tuple.Create("ACCOUNT SUSPENDED", "This account is currently suspended.", "Check your account status or contact support.") },
                { "S4R-2101", Tuple.Create("CONNECTION FAILED", "Could not connect to the game server.", "Check your connection.") },
                { "S4R-2102", Tuple.Create("CONNECTION TIMED OUT", "The game server did not respond in time.", "Wait a moment and press START again.") },
                { "S4R-3001", Tuple.Create("GRAPHICS ERROR", "Direct3D could not initialize on this device.", "Install the DirectX 9 runtime and update your graphics driver, then restart.") },
                { "S4R-3002", Tuple.Create("OUT OF VIDEO MEMORY", "Not enough video or system memory to start.", "Close heavy apps or lower graphics settings and retry.") },
                { "S4R-3003", Tuple.Create("GRAPHICS DRIVER RESET", "The graphics driver reset during startup.", "Update your GPU driver and disable screen overlays.") },
                { "S4R-4001", Tuple.Create("STARTUP CRASH", "The game crashed during startup.", "Attach BridaTec.log when contacting support.") },
                { "S4R-4002", Tuple.Create("OUT OF MEMORY", "The game ran out of memory during startup.", "Close background programs and try starting again.") },
                { "S4R-4003", Tuple.Create("DISK READ ERROR", "A disk read error interrupted startup.", "Check disk health or antivirus, then verify files.") },
                { "S4R-4004", Tuple.Create("MEMORY CORRUPTION", "Memory corruption was detected at startup.", "Disable overlays or injectors and verify files.") },
                { "S4R-4005", Tuple.Create("CLOSED UNEXPECTEDLY", "The game closed unexpectedly during startup.", "Check antivirus quarantine or send BridaTec.log.") },
                { "S4R-4101", Tuple.Create("STARTUP STALLED", "Startup stalled while initializing.", "Close and retry; check disk or antivirus if it repeats.") },
                { "S4R-4102", Tuple.Create("LOADING STALLED", "Startup stalled while loading game files.", "Close and retry, or verify files in the launcher.") },
                { "S4R-4103", Tuple.Create("UNEXPECTED ERROR", "An unexpected startup error blocked launch.", "Attach BridaTec.log when contacting support.") },
            };

        /// <summary>
        /// Code keeps the key as passed, so an unknown "S4R-9999" stays as the code but shows the
        /// "UNEXPECTED ERROR" text. Null token, phase, fault and log path become empty strings. An
        /// empty timestamp becomes the current local time in dd.MM.yyyy HH:mm form.
        /// </summary>
        public static StartupFaultCardInfo FromCode(
            string code,
            string token,
            string timestamp,
            string phase,
            string fault,
            string logPath)
        {
            string key = string.IsNullOrEmpty(code) ? "S4R-4005" : code;
            Tuple<string, string, string> meta;
            if (!Catalogue.TryGetValue(key, out meta))
                meta = Catalogue["S4R-4103"];

            return new StartupFaultCardInfo
            {
                Code = key,
                Title = meta.Item1,
                Sentence = meta.Item2,
                Hint = meta.Item3,
                Token = token ?? "",
                Timestamp = string.IsNullOrEmpty(timestamp) ? DateTime.Now.ToString("dd.MM.yyyy HH:mm") : timestamp,
                Phase = phase ?? "",
                Fault = fault ?? "",
                LogPath = logPath ?? ""
            };
        }

        /// <summary>
        /// Builds the card for a game process that exited during startup.
        /// </summary>
        public static StartupFaultCardInfo FromProcessExit(
            StartupBreadcrumb crumb,
            int exitCode,
            DateTime localNow,
            string logPath)
        {
            string nowStamp = localNow.ToString("dd.MM.yyyy HH:mm");
            // The unchecked cast shows negative exit codes as 8-digit hex: -1 becomes FFFFFFFF,
            // giving "EXIT FFFFFFFF".
            uint code = unchecked((uint)exitCode);

            // The "error" status takes the code, token and timestamp from the breadcrumb unchanged
            // and marks the card as shown in game.
            if (crumb != null && crumb.Status == "error")
            {
                StartupFaultCardInfo card = FromCode(
                    crumb.Code, crumb.Token, crumb.Timestamp, crumb.Phase, crumb.Fault, logPath);
                card.DisplayedInGame = true;
                return card;
            }

            // For "crash", the token is chosen in order: the breadcrumb token, then its exception
            // with the "0x" prefixes removed ("0x1234ABCD" gives "1234ABCD"), then the exit code.
            // An empty breadcrumb timestamp falls back to now.
            if (crumb != null && crumb.Status == "crash")
            {
                string token = !string.IsNullOrEmpty(crumb.Token)
                    ? crumb.Token
                    : (!string.IsNullOrEmpty(crumb.Exception)
                        ? crumb.Exception.Replace("0x", "").Replace("0X", "")
                        : string.Format("EXIT {0:X8}", code));
                return FromCode(crumb.Code, token,
                    string.IsNullOrEmpty(crumb.Timestamp) ? nowStamp : crumb.Timestamp,
                    crumb.Phase, crumb.Fault, logPath);
            }

            // Used when there is no breadcrumb or its status is neither "error" nor "crash". Exit
            // code 0xC0000409 gets S4R-4004 with token C0000409, and any other code gets S4R-4005
            // with an "EXIT xxxxxxxx" token.
            string fallbackCode = (code == 0xC0000409u) ? "S4R-4004" : "S4R-4005";
            string fallbackToken = (code == 0xC0000409u) ? "C0000409" : string.Format("EXIT {0:X8}", code);
            // "PRE-DLL" is used only when no breadcrumb was read. A breadcrumb with another status
            // keeps its own phase, even an empty one.
            string phase = (crumb != null) ? crumb.Phase : "PRE-DLL";
            return FromCode(fallbackCode, fallbackToken, nowStamp, phase, "", logPath);
        }

        /// <summary>Code, token and timestamp row.</summary>
        public string MetadataLine()
        {
            // The token and its separator are dropped when the token is empty, giving "S4R-4005  ·
            // timestamp".
            if (!string.IsNullOrEmpty(Token))
                return Code + "  ·  " + Token + "  ·  " + Timestamp;
            return Code + "  ·  " + Timestamp;
        }

        /// <summary>
        /// Builds one line per part, joined with the platform newline. Phase, fault and log path
        /// lines are left out when they are empty.
        /// </summary>
        public string ClipboardSummary()
        {
            List<string> parts = new List<string>();
            parts.Add(Title + " (" + MetadataLine() + ")");
            parts.Add(Sentence + " " + Hint);
            if (!string.IsNullOrEmpty(Phase)) parts.Add("Phase: " + Phase);
            if (!string.IsNullOrEmpty(Fault)) parts.Add("Fault: " + Fault);
            if (!string.IsNullOrEmpty(LogPath)) parts.Add("Log: " + LogPath);
            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>Map launcher pre-login failures to an S4R code for the start-error brief.</summary>
        public static string PrelaunchCodeForLoginError(string error)
        {
            // Checks run in order, so text matching several groups takes the earliest: "connection
            // timed out" contains "connect" but returns S4R-2002. Text that matches nothing, and
            // empty text, give S4R-2003.
            if (string.IsNullOrEmpty(error)) return "S4R-2003";
            string e = error.ToLowerInvariant();
            if (e.Contains("ban") || e.Contains("suspend")) return "S4R-2005";
            if (e.Contains("timeout") || e.Contains("timed out")) return "S4R-2002";
            if (e.Contains("reach") || e.Contains("connect") || e.Contains("unavailable")) return "S4R-2001";
            return "S4R-2003";
        }
    }
}
