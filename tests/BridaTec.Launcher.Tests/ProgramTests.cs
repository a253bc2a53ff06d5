/*
 * Runs the built launcher as a separate process in a temporary game folder to check its two
 * headless modes end to end. InstallLauncher copies the program into the folder, a TestServer
 * stands in for the remote service, Run starts the program and checks it exits with code 0, and
 * WaitFor polls for effects that appear after the process has gone. The first test covers a
 * launcher self-update followed by a game sync. The second covers syncing Client Edit settings
 * with a saved login.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BridaTec.Launcher.Tests
{
    /// <summary>The two headless modes, run as the program itself in a game folder of their own.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// The copy is placed in the temp folder so that folder acts as the game folder, and the
        /// caller gets the copy's path to start and to hash.
        /// </summary>
        private static string InstallLauncher(TempDir dir)
        {
            string exe = dir.File("BridaTec.Launcher.exe");
            File.Copy(typeof(LauncherForm).Assembly.Location, exe);
            return exe;
        }

        /// <summary>A relaunched copy would hold a redirected output open, so only a run
        /// that starts no other copy has its output read.</summary>
        private static string Run(string exe, string args, bool readOutput)
        {
            // Standard output is redirected only when readOutput is set, so a run that starts
            // another copy leaves no pipe for that copy to hold open.
            var start = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = readOutput };
            using (Process launcher = Process.Start(start))
            {
                // ReadToEnd runs before WaitForExit because a full output pipe would block the
                // child, and then the 60-second wait would never end.
                string output = readOutput ? launcher.StandardOutput.ReadToEnd() : "";
                Assert.True(launcher.WaitForExit(60000));
                // The captured output is the assertion message, so a nonzero exit shows what the
                // program printed.
                Assert.True(launcher.ExitCode == 0, output);
                return output;
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. The final Assert checks the
            // condition once more, so it fails only if the condition is still false after the
            // loop.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void SyncOnlyUpdatesTheLauncherRelaunchesItAndTheNewBuildSyncsTheGame()
        {
            using (var dir = new TempDir())
            {
                string exe = InstallLauncher(dir);
                // A newer build: the same program with one more byte, which the loader ignores.
                byte[] newer = File.ReadAllBytes(exe).Concat(new byte[] { 0 }).ToArray();
                // The bytes are written to disk only so HashCache.Sha256, which takes a path, can
                // hash them. The file is deleted right after so the launcher never sees it.
                File.WriteAllBytes(dir.File("newer.bin"), newer);
                var launcherEntry = new ManifestFile
                    { P = "BridaTec.Launcher.exe", H = HashCache.Sha256(dir.File("newer.bin")), S = newer.Length };
                File.Delete(dir.File("newer.bin"));
                ManifestFile client = UpdaterTests.Entry("S4Client.exe", "client");
                // Doubled braces in the format string are literal JSON braces. The launcher entry
                // carries the newer build's hash and size, so the installed copy counts as
                // outdated.
                string manifest = string.Format(
                    "{{\"authServer\":\"127.0.0.1\",\"launcher\":{{\"P\":\"{0}\",\"H\":\"{1}\",\"S\":{2}}}," +
                    "\"files\":[{{\"P\":\"{3}\",\"H\":\"{4}\",\"S\":{5}}}]}}",
                    launcherEntry.P, launcherEntry.H, launcherEntry.S, client.P, client.H, client.S);
                using (var server = new TestServer(request =>
                {
                    string path = request.Url.AbsolutePath;
                    if (path == "/manifest.json") return TestServer.Text(manifest);
                    if (path == "/files/BridaTec.Launcher.exe") return Tuple.Create(200, newer);
                    if (path == "/files/S4Client.exe") return TestServer.Text("client");
                    return null;
                }))
                {
                    // Output is not read here because this run relaunches another copy. The
                    // assertions afterwards wait on files, not on that copy's exit.
                    Run(exe, "--sync-only --no-client-edit --update-url " + server.BaseUri, false);
                    // The relaunched build finds itself current, clears the old copy and syncs.
                    WaitFor(() => File.Exists(dir.File("S4Client.exe")) && !File.Exists(exe + ".old"));
                    Assert.Equal("client", File.ReadAllText(dir.File("S4Client.exe")));
                    // The installed exe now hashes like the newer build, which shows the update
                    // replaced it in place.
                    Assert.Equal(launcherEntry.H, HashCache.Sha256(exe));
                }
            }
        }

        [Fact]
        public void ClientEditSyncOnlyUsesTheSavedLoginAndWritesTheIni()
        {
            using (var dir = new TempDir())
            {
                string exe = InstallLauncher(dir);
                new SavedLogin(dir.Path).Save("alice", "secret");
                // The HTTP Basic header value is Base64 of "user:password" in UTF-8, built from
                // the same credentials that were saved.
                string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:secret"));
                // Only the client-edit path with exactly that header gets the JSON settings. Any
                // other request gets a 401 with an empty body, so the test passes only if the
                // saved login was sent.
                using (var server = new TestServer(request =>
                    request.Url.AbsolutePath == "/api/account/client-edit" && request.Headers["Authorization"] == expected
                        ? TestServer.Text("{\"version\":1,\"groups\":{\"character\":\"new\",\"inventoryshop\":\"classic\"," +
                                          "\"popups\":\"classic\",\"lobbyframe\":\"classic\"},\"theme\":\"blue\"}")
                        : TestServer.Text("", 401)))
                {
                    string output = Run(exe, "--client-edit-sync-only --client-edit-url " + server.BaseUri, true);
                    // The settings ask for the "new" pack for the character group, and the program
                    // reports that group as falling back to classic.
                    Assert.Contains("Client Edit synced (pack fallback to classic: character)", output);
                    string ini = File.ReadAllText(dir.File("BridaTec.ini"));
                    Assert.Contains("theme=blue", ini);
                    Assert.Contains("inventoryshop=classic", ini);
                }
            }
        }
    }
}
