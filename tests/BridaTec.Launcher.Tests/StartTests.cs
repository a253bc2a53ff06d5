using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace BridaTec.Launcher.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task TheLaunchGetsTheTicketIssuedAfterSyncAndWarmUp()
        {
            var calls = new List<string>();
            int logins = 0;
            // The login callback numbers its tickets. The flow logs in, syncs, then logs in again
            // and launches with the second ticket, t2, so the ticket used was issued after the
            // sync.
            TicketRefreshFlow.Result result = await TicketRefreshFlow.RunAsync(
                () => { calls.Add("login"); return Task.FromResult(new TicketRefreshFlow.TicketAnswer { Ok = true, Ticket = "t" + ++logins }); },
                () => { calls.Add("sync"); return Task.CompletedTask; },
                ticket => { calls.Add("launch " + ticket); return Task.CompletedTask; });
            Assert.True(result.Succeeded);
            Assert.Equal(new[] { "login", "sync", "login", "launch t2" }, calls);

            calls.Clear();
            // The counter is still 2 from the first run. The first login makes it 3 and succeeds.
            // The login after the sync makes it 4, so it fails with "Login timed out." and nothing
            // is launched.
            result = await TicketRefreshFlow.RunAsync(
                () => Task.FromResult(new TicketRefreshFlow.TicketAnswer { Ok = ++logins < 4, Error = logins < 4 ? null : "Login timed out." }),
                () => { calls.Add("sync"); return Task.CompletedTask; },
                ticket => { calls.Add("launch"); return Task.CompletedTask; });
            Assert.False(result.Succeeded);
            Assert.Equal("Login timed out.", result.Error);
            // The login callback here records nothing, so calls holds only the sync.
            Assert.Equal(new[] { "sync" }, calls);
        }

        [Fact]
        public void OptionsAreResetOncePerOptionsVersion()
        {
            using (var dir = new TempDir())
            {
                string options = dir.File("S4Client.option.s4", "old");
                // The first call finds no recorded options version, so it deletes the existing
                // options file.
                DefaultOptions.ApplyIfChanged(dir.Path);
                Assert.False(File.Exists(options));
                dir.File("S4Client.option.s4", "the player's");
                // With the version unchanged, the player's recreated file is kept.
                DefaultOptions.ApplyIfChanged(dir.Path);
                Assert.True(File.Exists(options));
                dir.File("launcher.options-version", "2");
                // Writing a different value into the version file makes the next call reset the
                // options again.
                DefaultOptions.ApplyIfChanged(dir.Path);
                Assert.False(File.Exists(options));
            }
        }

        /// <summary>A game client that is a shell script: the program starts it as it
        /// would start the game.</summary>
        private static void InstallClient(TempDir dir, string script)
        {
            // The script is written under the client exe's name and marked executable, so
            // GameStarter starts it the way it would start the game.
            string path = dir.File(GameStarter.ClientExe, "#!/bin/bash\n" + script + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        [Fact]
        public async Task StartWaitsUntilTheGameIsOnBothServerPorts()
        {
            var auth = new TcpListener(IPAddress.Loopback, 28002);
            var game = new TcpListener(IPAddress.Loopback, 28004);
            auth.Start();
            game.Start();
            try
            {
                using (var dir = new TempDir())
                {
                    // The script exits 9 unless BRIDATEC_TICKET equals the ticket passed to
                    // StartAsync. It then connects to both listener ports and keeps the second
                    // connection open, looping on read timeouts, which give exit codes above 128.
                    InstallClient(dir,
                        "[ \"$BRIDATEC_TICKET\" = t-9 ] || exit 9\n" +
                        "exec 3<>/dev/tcp/127.0.0.1/28002 && read -t 1 -u 3\n" +
                        "exec 4<>/dev/tcp/127.0.0.1/28004\n" +
                        "while read -t 1 -u 4 || [ $? -gt 128 ]; do :; done");
                    // StartAsync completes once the client is connected on both ports, and no
                    // in-game error is reported.
                    GameStartOutcome outcome = await GameStarter.StartAsync(dir.Path, "127.0.0.1", "alice", "t-9");
                    Assert.False(outcome.ErrorShownInGame);
                }
            }
            finally
            {
                auth.Stop();
                game.Stop();
            }
        }

        [Fact]
        public async Task AnErrorShownInGameIsReportedOnceTheGameCloses()
        {
            using (var dir = new TempDir())
            {
                // The script writes a state file with its own pid ($$), an error status, a code
                // and a phase, then lives one more second before closing.
                InstallClient(dir, "printf 'pid=%s\\nstatus=error\\ncode=S4R-3001\\nphase=device\\n' $$ > BridaTec-startup.state\nsleep 1");
                GameStartOutcome outcome = await GameStarter.StartAsync(dir.Path, "127.0.0.1", "alice", "t");
                Assert.True(outcome.ErrorShownInGame);
                Assert.Equal("S4R-3001", outcome.Code);
            }
        }

        [Fact]
        public async Task ACrashDuringStartupRaisesTheStartErrorCard()
        {
            using (var dir = new TempDir())
            {
                InstallClient(dir, "exit 3");
                // A nonzero exit before the game is running raises StartupCrashException. Its
                // FaultInfo carries the exit code in the token, padded to eight digits, and points
                // to BridaTec.log in the game folder.
                var crash = await Assert.ThrowsAsync<StartupCrashException>(
                    () => GameStarter.StartAsync(dir.Path, "127.0.0.1", "alice", "t"));
                Assert.Equal("S4R-4005", crash.FaultInfo.Code);
                Assert.Equal("EXIT 00000003", crash.FaultInfo.Token);
                Assert.Equal("PRE-DLL", crash.FaultInfo.Phase);
                Assert.Equal(Path.Combine(dir.Path, "BridaTec.log"), crash.FaultInfo.LogPath);
            }
        }
    }
}
