/*
 * Picks one of three ways to run from the command-line options: a Client Edit sync without a
 * window, a full game update without a window, or the launcher window. Both windowless paths treat
 * the folder holding the executable as the game folder. They block on their async work, so Main
 * stays synchronous and can return the exit code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BridaTec.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// The launcher window by default. --client-edit-sync-only and --sync-only do their
        /// sync without a window, print one line and exit (non-zero on failure).
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            ClientEditOptions options = ClientEditOptions.Parse(args);
            string gameDir = AppDomain.CurrentDomain.BaseDirectory;
            // SyncOnly is checked first, so when both windowless options are set, only the Client
            // Edit sync runs.
            if (options.SyncOnly)
                return ClientEditSyncOnlyAsync(options, gameDir).GetAwaiter().GetResult();
            if (options.FullSyncOnly)
                return FullSyncOnlyAsync(options, gameDir, args).GetAwaiter().GetResult();

            // The window path returns 0 once Application.Run returns, which happens when the
            // window closes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(options));
            return 0;
        }

        static async Task<int> ClientEditSyncOnlyAsync(ClientEditOptions options, string gameDir)
        {
            // The saved Remember-me login supplies the credentials. With nothing saved, both are
            // empty strings and the sync is still attempted.
            var login = new SavedLogin(gameDir);
            login.Load();
            var sync = new ClientEditSync(options.SiteBaseUri, gameDir, options.PacksBaseUri);
            ClientEditSyncResult result = await sync.SyncAsync(login.Username, login.Password);
            Console.WriteLine(result.Summary);
            // Once the sync completes, its summary line is the only report of how it went; this
            // path returns 0.
            return 0;
        }

        /// <summary>The steps of LauncherForm.UpdateGameAsync, without a window.</summary>
        static async Task<int> FullSyncOnlyAsync(ClientEditOptions options, string gameDir, string[] args)
        {
            try
            {
                // The update server given in the options is used, or the launcher's built-in one
                // when none was given.
                var updater = new Updater(options.UpdateServerUri ?? LauncherForm.UpdateServer, gameDir);
                Manifest manifest = await updater.FetchManifestAsync();
                // The relaunched copy is handed the same arguments, so it finishes the sync.
                string relaunchArgs = string.Join(" ", args.Select(a => "\"" + a + "\""));
                // A true result means a newer launcher build was started with relaunchArgs, so
                // this copy stops without syncing any files.
                if (await updater.UpdateSelfAsync(manifest.Launcher, relaunchArgs))
                {
                    Console.WriteLine("Launcher updated; the new build continues the sync.");
                    return 0;
                }
                // With Client Edit off, only gold theme files are fetched; otherwise the theme
                // recorded in the local ini picks them.
                string theme = options.Enabled ? ClientEditSync.PeekLocalDownloadTheme(gameDir) : "gold";
                SyncSummary summary = await updater.SyncAsync(manifest, theme, null);
                // Bytes are shown as megabytes with one decimal, e.g. 3,670,016 / 1,048,576 = 3.5
                // MB.
                Console.WriteLine("The game is up to date: checked {0} files, downloaded {1} ({2:0.0} MB).",
                    summary.CheckedFiles, summary.DownloadedFiles, summary.DownloadedBytes / (1024.0 * 1024.0));
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception from the manifest fetch, the self-update or the file sync ends up
                // here and gives exit code 1.
                Console.WriteLine("Update failed (S4R-1004): " + ex.Message);
                return 1;
            }
        }
    }
}
