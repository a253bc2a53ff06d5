/*
 * Reads the key=value state file that startup writes into the game directory and turns it into a
 * record for one process. Parse splits the text into lines, skips lines without a usable '=',
 * matches keys case-insensitively and ignores unknown keys. TryReadForPid opens the file, parses
 * it and returns the record only when its pid matches the process asked about. Every failure along
 * the way yields null.
 */
using System;
using System.IO;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Parser for the BridaTec-startup.state file written during startup.
    /// </summary>
    internal sealed class StartupBreadcrumb
    {
        public int Pid { get; set; }
        public string Status { get; set; } = "";
        public string Phase { get; set; } = "";
        public string Progress { get; set; } = "";
        public string Code { get; set; } = "";
        public string Token { get; set; } = "";
        public string Exception { get; set; } = "";
        public string Fault { get; set; } = "";
        public string Timestamp { get; set; } = "";

        /// <summary>
        /// Returns null only for null or empty text; any other input gives an object, even if no
        /// line matched. A repeated key overwrites the earlier value. For example, " Status = Error
        /// " gives key "status" and Status "error".
        /// </summary>
        public static StartupBreadcrumb Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            StartupBreadcrumb b = new StartupBreadcrumb();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim().ToLowerInvariant();
                string val = raw.Substring(eq + 1).Trim();
                switch (key)
                {
                    // A non-numeric pid leaves Pid at 0, because TryParse sets its out value to 0
                    // on failure.
                    case "pid": int pid; int.TryParse(val, out pid); b.Pid = pid; break;
                    // Status is lowercased so callers can compare it with lowercase literals such
                    // as "error" and "crash".
                    case "status": b.Status = val.ToLowerInvariant(); break;
                    case "phase": b.Phase = val; break;
                    case "progress": b.Progress = val; break;
                    case "code": b.Code = val; break;
                    case "token": b.Token = val; break;
                    case "exception": b.Exception = val; break;
                    case "fault": b.Fault = val; break;
                    case "timestamp": b.Timestamp = val; break;
                }
            }
            return b;
        }

        /// <summary>
        /// Gives null for an empty directory, a pid of zero or less, a missing file, any read
        /// exception, or a file whose pid differs from the requested one.
        /// </summary>
        public static StartupBreadcrumb TryReadForPid(string gameDir, int pid)
        {
            if (string.IsNullOrEmpty(gameDir) || pid <= 0) return null;
            string path = Path.Combine(gameDir, "BridaTec-startup.state");
            if (!File.Exists(path)) return null;
            try
            {
                // FileShare.ReadWrite lets the open succeed while another process still holds the
                // file open for writing.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                {
                    StartupBreadcrumb b = Parse(sr.ReadToEnd());
                    return (b != null && b.Pid == pid) ? b : null;
                }
            }
            catch { return null; }
        }
    }
}
