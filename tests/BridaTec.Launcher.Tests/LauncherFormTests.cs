/*
 * Drives LauncherForm through its private handlers by reflection and checks what the window then
 * shows and saves. Each test runs against a TestServer or against an address no test serves. Async
 * handlers run under a small message loop that pumps their continuations on the test thread until
 * the returned task completes. Tests that make the form save region or login files delete them
 * afterwards, because those files land in the shared output folder rather than a temporary one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BridaTec.Launcher.Tests
{
    /// <summary>The window's own handlers, called as its buttons call them. The window keeps
    /// its settings in its own folder, which for a test is the test's output folder.</summary>
    public class LauncherFormTests
    {
        /// <summary>
        /// This is the folder the form treats as its game folder here, so the region and login
        /// files it saves appear in it.
        /// </summary>
        private static readonly string GameDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Looks up a private instance or static method. For a static one such as LoadImage, the
        /// form passed is null.
        /// </summary>
        private static object Call(LauncherForm form, string method, params object[] args)
        {
            return typeof(LauncherForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(form, args);
        }

        private static T Field<T>(LauncherForm form, string name)
        {
            return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Set(LauncherForm form, string name, object value)
        {
            typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value);
        }

        /// <summary>The message loop a handler of the window runs under: its awaits continue on
        /// the window's thread. (Mono's WindowsFormsSynchronizationContext posts to the first
        /// thread that used Windows Forms, which for a test may be gone.)</summary>
        private sealed class MessageLoop : SynchronizationContext
        {
            /// <summary>
            /// Only Post is overridden. Continuations posted here wait in this queue until Await
            /// runs them.
            /// </summary>
            public readonly BlockingCollection<Tuple<SendOrPostCallback, object>> Posted =
                new BlockingCollection<Tuple<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                Posted.Add(Tuple.Create(callback, state));
            }
        }

        /// <summary>
        /// The handler must return a Task. Its continuations are posted to the loop and run only
        /// while this thread takes them, polling every 10 ms until the task completes. GetResult
        /// then rethrows any failure. The previous context is restored even when the handler
        /// throws.
        /// </summary>
        private static void Await(Func<object> handler)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            var loop = new MessageLoop();
            SynchronizationContext.SetSynchronizationContext(loop);
            try
            {
                var task = (Task)handler();
                Tuple<SendOrPostCallback, object> posted;
                while (!task.IsCompleted)
                    if (loop.Posted.TryTake(out posted, 10)) posted.Item1(posted.Item2);
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private static LauncherForm NewForm(Uri server)
        {
            // Forms from this helper use the given update server and pass --no-client-edit; the
            // start test builds its own form with a Client Edit address instead.
            return new LauncherForm(ClientEditOptions.Parse(new[] { "--update-url", server.ToString(), "--no-client-edit" }));
        }

        [Fact]
        public void WindowBuildsWithItsImages()
        {
            using (LauncherForm form = NewForm(new Uri("http://127.0.0.1:9/")))
            using (var logo = (Bitmap)Call(null, "LoadImage", "logo.png"))
            {
                Assert.Equal("BridaTec — Client Edit Test", form.Text);
                Assert.Equal(new Size(780, 420), form.ClientSize);
                Assert.NotNull(logo);
            }
        }

        [Fact]
        public void PatchNotesShowDatesInBoldAmberAndDashesAsBullets()
        {
            using (var server = new TestServer(request =>
                request.Url.AbsolutePath == "/patch-notes.txt" ? TestServer.Text("2026-12-01\r\n- Faster start\n") : null))
            using (LauncherForm form = NewForm(server.BaseUri))
            {
                Await(() => Call(form, "LoadPatchNotesAsync"));
                RichTextBox notes = Field<RichTextBox>(form, "_notes");
                // CRLF becomes LF, and a leading dash becomes a bullet followed by two spaces.
                Assert.StartsWith("2026-12-01\n•  Faster start\n", notes.Text);
                // Characters 0 to 3 begin the date. Characters 14 to 19 are the word Faster, which
                // follows the 11-character date line and the 3-character bullet.
                notes.Select(0, 4);
                Assert.True(notes.SelectionFont.Bold);
                Assert.Equal(Theme.Amber.ToArgb(), notes.SelectionColor.ToArgb());
                notes.Select(14, 6);
                Assert.False(notes.SelectionFont.Bold);
            }
        }

        /// <summary>
        /// Simulates a left-button event at x 5 and the given y by invoking the bar's protected
        /// handler.
        /// </summary>
        private static void Mouse(GoldScrollBar bar, string handler, int y)
        {
            typeof(GoldScrollBar).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, y, 0) });
        }

        [Fact]
        public void GoldScrollBarScrollsLongNotesByStepsUpToTheEndAndHidesWhenTheyFit()
        {
            using (LauncherForm form = NewForm(new Uri("http://127.0.0.1:9/")))
            {
                form.Show();
                RichTextBox notes = Field<RichTextBox>(form, "_notes");
                GoldScrollBar bar = notes.Parent.Controls.OfType<GoldScrollBar>().Single();
                // Thirty entries of three lines each overflow the notes box, so the bar appears.
                Call(form, "ShowPatchNotes", string.Concat(Enumerable.Range(1, 30).Select(day => $"2026-11-{day:00}\n- Fix {day}\n\n")));
                Assert.True(bar.Visible);

                int top = notes.GetPositionFromCharIndex(0).Y;
                // A click just above the bar's bottom edge hits the down arrow, which scrolls the
                // notes by one 40-pixel step.
                Mouse(bar, "OnMouseDown", bar.Height - 2); // the down arrow
                Mouse(bar, "OnMouseUp", bar.Height - 2);
                Assert.Equal(top - 40, notes.GetPositionFromCharIndex(0).Y);

                // Dragging the thumb far below the bar clamps at the end. The last character stays
                // in view, and a further down-arrow click leaves the text where it is.
                Mouse(bar, "OnMouseDown", 30); // the thumb, dragged far below the bar
                Mouse(bar, "OnMouseMove", 5000);
                Mouse(bar, "OnMouseUp", 5000);
                int end = notes.GetPositionFromCharIndex(0).Y;
                Assert.InRange(notes.GetPositionFromCharIndex(notes.TextLength - 1).Y, 0, notes.ClientSize.Height);
                Mouse(bar, "OnMouseDown", bar.Height - 2);
                Mouse(bar, "OnMouseUp", bar.Height - 2);
                Assert.Equal(end, notes.GetPositionFromCharIndex(0).Y);

                // Notes that fit make the bar hide again.
                Call(form, "ShowPatchNotes", "2026-12-01\n- Faster start\n");
                Assert.False(bar.Visible);
            }
        }

        [Fact]
        public void RegionChoiceIsSavedAndShownAndAFailedSaveIsReported()
        {
            // The form saves the region into GameDir; the finally block removes either the file or
            // the directory put in its place.
            string saved = Path.Combine(GameDir, "launcher.region");
            try
            {
                using (LauncherForm form = NewForm(new Uri("http://127.0.0.1:9/")))
                {
                    Call(form, "ChooseRegion", PlayRegion.LatinAmerica);
                    Assert.Equal("Region: LatAm  ▾", Field<Button>(form, "_regionButton").Text);
                    var region = new RegionSetting(GameDir);
                    region.Load();
                    Assert.Equal(PlayRegion.LatinAmerica, region.Current);

                    File.Delete(saved);
                    // A directory with the file's name makes the next save fail, and the form
                    // shows the error on the bytes strip instead of throwing.
                    Directory.CreateDirectory(saved);
                    Call(form, "ChooseRegion", PlayRegion.Europe);
                    Assert.StartsWith("Could not save the region: ", Field<ProgressStrip>(form, "_bytesStrip").Text);
                }
            }
            finally
            {
                if (Directory.Exists(saved)) Directory.Delete(saved);
                File.Delete(saved);
            }
        }

        [Fact]
        public void LoginShowsCodesForFailuresAndRemembersOnlyWhenAsked()
        {
            // The form writes the remembered login into GameDir; the finally block deletes it
            // whatever the outcome.
            string saved = Path.Combine(GameDir, "launcher.login");
            using (var server = new TestServer(request =>
            {
                string form = new StreamReader(request.InputStream).ReadToEnd();
                // The server compares the raw form body, so alice succeeds only if the form sends
                // exactly these fields in this order.
                if (form == "username=alice&password=secret") return TestServer.Text("{\"ok\":true,\"ticket\":\"t-1\"}");
                if (form.StartsWith("username=bob&")) return TestServer.Text("{\"ok\":false,\"error\":\"This account is suspended.\"}");
                return TestServer.Text("{\"ok\":false,\"error\":\"Incorrect username or password.\"}");
            }))
            using (LauncherForm form = NewForm(server.BaseUri))
            {
                try
                {
                    LoginStatusLine status = Field<LoginStatusLine>(form, "_loginStatus");
                    TextBox user = Field<GoldInput>(form, "_username").Box, password = Field<GoldInput>(form, "_password").Box;
                    CheckBox remember = Field<CheckBox>(form, "_remember");

                    // With both boxes empty, the form asks for them.
                    Await(() => Call(form, "LogInAsync"));
                    Assert.Equal("Enter your username and password.", status.Text);

                    user.Text = "bob";
                    password.Text = "secret";
                    Await(() => Call(form, "LogInAsync"));
                    // Each failure is shown with an S4R code in front of the server's message.
                    Assert.Equal("S4R-2005: This account is suspended.", status.Text);
                    user.Text = "alice";
                    password.Text = "wrong";
                    Await(() => Call(form, "LogInAsync"));
                    Assert.Equal("S4R-2003: Incorrect username or password.", status.Text);

                    password.Text = "secret";
                    remember.Checked = true;
                    // A successful login with Remember checked saves the credentials where
                    // SavedLogin reads them back.
                    Await(() => Call(form, "LogInAsync"));
                    Assert.Equal("Logged in as alice.", status.Text);
                    var login = new SavedLogin(GameDir);
                    login.Load();
                    Assert.Equal("alice", login.Username);
                    Assert.Equal("secret", login.Password);

                    // Logging in again with Remember cleared deletes the saved file.
                    remember.Checked = false;
                    Await(() => Call(form, "LogInAsync"));
                    Assert.False(File.Exists(saved));
                }
                finally
                {
                    File.Delete(saved);
                }
            }
        }

        [Fact]
        public void StartKeepsStartAndTheSettingsOffUntilTheLaunchIsOver()
        {
            // Records whether either button was enabled while the launch ticket was being
            // requested; the value is set on the server's thread.
            bool? buttonsOnDuringLaunch = null;
            int logins = 0;
            GoldButton start = null, settings = null;
            using (var dir = new TempDir())
            using (var server = new TestServer(request =>
            {
                if (request.Url.AbsolutePath != "/api/login") return null; // no site choice: the saved one
                // The first login request gets a ticket. The second, which asks for the launch
                // ticket, records the button state and fails with a timeout message.
                if (++logins == 1) return TestServer.Text("{\"ok\":true,\"ticket\":\"t-1\"}");
                buttonsOnDuringLaunch = start.Enabled || settings.Enabled; // the ticket for the launch
                return TestServer.Text("{\"ok\":false,\"error\":\"Login timed out.\"}");
            }))
            using (var form = new LauncherForm(ClientEditOptions.Parse(new[] { "--update-url", server.BaseUri.ToString(), "--client-edit-url", server.BaseUri.ToString() })))
            {
                start = Field<GoldButton>(form, "_start");
                settings = Field<GoldButton>(form, "_settings");
                // These private fields stand in for a finished update and login: a temporary game
                // folder, an empty manifest, an up-to-date flag and a logged-in user.
                Set(form, "_gameDir", dir.Path);
                Set(form, "_manifest", new Manifest { Files = new List<ManifestFile>() });
                Set(form, "_upToDate", true);
                Set(form, "_loggedInUser", "alice");
                Set(form, "_loggedInPassword", "secret");

                Await(() => Call(form, "StartGameAsync"));
                // A timeout message maps to S4R-2002, and Start is enabled again once the launch
                // has failed.
                Assert.Equal("S4R-2002: Login timed out.", Field<LoginStatusLine>(form, "_loginStatus").Text);
                Assert.False(buttonsOnDuringLaunch);
                Assert.True(start.Enabled);
            }
        }
    }
}
