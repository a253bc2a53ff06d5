/*
 * Tests the startup fault card: the crash dialog's buttons and its Escape key, the clipboard
 * summary, how a game exit becomes a card (from the startup breadcrumb file or else from the exit
 * code), and how login error messages map to S4R codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BridaTec.Launcher.Tests
{
    public class FaultCardTests
    {
        [Fact]
        public void CardCopiesItsDetailsReportsAMissingLogAndClosesOnEscape()
        {
            // The log path does not exist, so the open-log button has to report that instead of
            // opening a file.
            StartupFaultCardInfo info = StartupFaultCardInfo.FromCode("S4R-4001", "C0000005", "13.12.2026 18:00", "textures", "", "/nonexistent/BridaTec.log");
            using (var dialog = new StartupCrashDialog(info))
            {
                dialog.Show();
                // Buttons are found by their exact caption; Single fails the test if none match or
                // more than one does.
                Button Find(string text) => dialog.Controls.OfType<Button>().Single(b => b.Text == text);
                // The last label is the notice line; before any click it shows the stage passed to
                // FromCode.
                Label notice = dialog.Controls.OfType<Label>().Last();
                Assert.Equal("Stage: textures", notice.Text);

                Find("COPY DETAILS").PerformClick();
                Assert.Equal("Copied error details to clipboard.", notice.Text);
                Assert.Equal(info.ClipboardSummary(), Clipboard.GetText());
                Find("OPEN BRIDATEC.LOG").PerformClick();
                Assert.Equal("No BridaTec.log was created before the game exited.", notice.Text);

                // OnKeyDown is protected, so Escape is delivered through reflection; once closed,
                // the dialog is no longer visible.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(dialog, new object[] { new KeyEventArgs(Keys.Escape) });
                Assert.False(dialog.Visible);
            }
        }

        [Fact]
        public void ClipboardSummaryListsOnlyTheFieldsThatAreSet()
        {
            // The empty token, phase and log path leave out their lines, while the fault text adds
            // a Fault line.
            StartupFaultCardInfo info = StartupFaultCardInfo.FromCode("S4R-9999", "", "13.12.2026 18:00", "", "0xC0000005 at d3d9", "");
            Assert.Equal("UNEXPECTED ERROR (S4R-9999  ·  13.12.2026 18:00)" + Environment.NewLine +
                         "An unexpected startup error blocked launch. Attach BridaTec.log when contacting support." + Environment.NewLine +
                         "Fault: 0xC0000005 at d3d9", info.ClipboardSummary());
        }

        [Fact]
        public void ProcessExitIsReadFromTheBreadcrumbFirstThenTheExitCode()
        {
            var now = new DateTime(2026, 12, 13, 18, 5, 0);
            // This breadcrumb mixes CRLF and LF, writes status in capitals, and has a phase that
            // contains '='. Parsing keeps everything after the first '=' and matches status
            // regardless of case.
            StartupBreadcrumb error = StartupBreadcrumb.Parse("pid=7\r\nstatus=ERROR\ncode=S4R-2003\nphase=login=auth\n");
            StartupFaultCardInfo shown = StartupFaultCardInfo.FromProcessExit(error, 0, now, "log");
            Assert.True(shown.DisplayedInGame);
            Assert.Equal("S4R-2003", shown.Code);
            Assert.Equal("login=auth", shown.Phase);

            StartupBreadcrumb crash = StartupBreadcrumb.Parse("status=crash\ncode=S4R-4002\nexception=0xC0000017\n");
            // The breadcrumb has no timestamp, so the time comes from now in dd.MM.yyyy HH:mm
            // format; the exception's 0x prefix is dropped in the token.
            StartupFaultCardInfo crashed = StartupFaultCardInfo.FromProcessExit(crash, -1, now, "log");
            Assert.False(crashed.DisplayedInGame);
            Assert.Equal("C0000017", crashed.Token);
            Assert.Equal("13.12.2026 18:05", crashed.Timestamp);

            // With no breadcrumb, the exit code decides: 0xC0000409 maps to S4R-4004 with its hex
            // as the token, while -1 becomes EXIT plus eight hex digits.
            StartupFaultCardInfo stackOverrun = StartupFaultCardInfo.FromProcessExit(null, unchecked((int)0xC0000409), now, "log");
            Assert.Equal("S4R-4004", stackOverrun.Code);
            Assert.Equal("C0000409", stackOverrun.Token);
            Assert.Equal("EXIT FFFFFFFF", StartupFaultCardInfo.FromProcessExit(null, -1, now, "log").Token);
        }

        [Fact]
        public void BreadcrumbOfAnotherProcessIsIgnored()
        {
            using (var dir = new TempDir())
            {
                // A breadcrumb counts only for the process whose pid it names, so a file left by
                // another run is not read as the current game's.
                dir.File("BridaTec-startup.state", "pid=42\nstatus=ok\n");
                Assert.Equal("ok", StartupBreadcrumb.TryReadForPid(dir.Path, 42).Status);
                Assert.Null(StartupBreadcrumb.TryReadForPid(dir.Path, 43));
                Assert.Null(StartupBreadcrumb.Parse(""));
            }
        }

        /// <summary>
        /// A null error falls back to the wrong-credentials code, S4R-2003.
        /// </summary>
        [Theory]
        [InlineData("This account is banned.", "S4R-2005")]
        [InlineData("Connection timed out.", "S4R-2002")]
        [InlineData("Login server is not reachable.", "S4R-2001")]
        [InlineData("Incorrect username or password.", "S4R-2003")]
        [InlineData(null, "S4R-2003")]
        public void LoginErrorsMapToStartErrorCodes(string error, string code)
        {
            Assert.Equal(code, StartupFaultCardInfo.PrelaunchCodeForLoginError(error));
        }
    }
}
