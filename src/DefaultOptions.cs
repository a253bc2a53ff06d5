using System.IO;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Deletes the client's option file once per options version (not every launch) so the
    /// player's own settings survive restarts. Bump Version to reset them again.
    /// </summary>
    internal static class DefaultOptions
    {
        private const int Version = 3;
        private const string OptionFile = "S4Client.option.s4";
        private const string MarkerFile = "launcher.options-version";

        public static void ApplyIfChanged(string gameDir)
        {
            string marker = Path.Combine(gameDir, MarkerFile);
            int recorded;
            // A missing, unparsable or lower marker triggers the reset. A higher recorded value
            // also skips it, so lowering Version never resets.
            if (File.Exists(marker) && int.TryParse(File.ReadAllText(marker).Trim(), out recorded) && recorded >= Version)
            {
                return;
            }

            string optionFile = Path.Combine(gameDir, OptionFile);
            if (File.Exists(optionFile))
            {
                File.Delete(optionFile);
            }
            // Written after the delete, so a failed delete leaves no marker and the reset retries
            // on the next launch.
            File.WriteAllText(marker, Version.ToString());
        }
    }
}
