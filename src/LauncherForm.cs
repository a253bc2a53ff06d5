/*
 * Runs the launcher window: once it is first shown it loads the saved login, checks the game files
 * against the update server's manifest, fetches patch notes and server status, and can log in by
 * itself. The flags _busy, _upToDate and _loggedInUser are shared by every flow, and
 * RefreshButtons turns them into the enabled state of the gear and START buttons. _manifest holds
 * the result of the last successful update, and the theme sync and game start read it later. The
 * Client Edit options can change the server, skip the live update, and layer a player's theme
 * choices over the synced files. The warm-up session is cancelled or paused before files are
 * rewritten and restarted once they are current. START asks for a fresh ticket, hides the window
 * to the tray while the game runs, and closes the launcher only after a clean launch.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BridaTec.Launcher
{
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Fallback server, used only when the Client Edit options carry no UpdateServerUri of
        /// their own.
        /// </summary>
        internal static readonly Uri UpdateServer = new Uri("http://203.0.113.10:28080/");
        /// <summary>
        /// The logo overlay is drawn at this size, and PlaceLogo uses half of it (85) to offset the
        /// overlay from the window corner.
        /// </summary>
        const int LogoSize = 170;

        /// <summary>
        /// Worked out once in the constructor; status, patch notes, accounts and every Updater all
        /// talk to this server.
        /// </summary>
        readonly Uri _updateServer;
        readonly ClientEditOptions _clientEdit;
        /// <summary>
        /// The launcher's own folder is the game folder: saved login, region, updates, theme syncs
        /// and warm-up all work inside it.
        /// </summary>
        readonly string _gameDir = AppDomain.CurrentDomain.BaseDirectory;
        readonly SavedLogin _savedLogin;
        readonly AccountClient _accounts;
        readonly StartupWarmSession _warmer = new StartupWarmSession();
        LogoOverlay _logo;
        /// <summary>
        /// Stays null until a manifest is fetched, or a stub is made in test mode;
        /// SyncSelectedThemeAsync does nothing while it is null, and the game start reads
        /// AuthServer from it.
        /// </summary>
        Manifest _manifest;
        /// <summary>
        /// Set to true only after a sync has finished, and reset to false at the start of each
        /// update, so a failed update keeps START disabled.
        /// </summary>
        bool _upToDate;
        /// <summary>
        /// Blocks a second UpdateGameAsync while one is running and disables the gear button; the
        /// theme sync and game start set it too.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Non-null only after a successful login; RefreshButtons needs it to enable START, and the
        /// game start logs in again with this user.
        /// </summary>
        string _loggedInUser;
        /// <summary>
        /// Kept next to the user name so that the game start and the update can ask the server
        /// again without reading the text boxes.
        /// </summary>
        string _loggedInPassword;

        readonly GoldInput _username = new GoldInput(false);
        readonly GoldInput _password = new GoldInput(true);
        readonly CheckBox _remember = new CheckBox();
        readonly GoldButton _login = new GoldButton();
        readonly LoginStatusLine _loginStatus = new LoginStatusLine();
        readonly ServerStatusView _serverStatus = new ServerStatusView();
        /// <summary>
        /// Ticks every 30 seconds once OnFirstShownAsync starts it; the Tick handler is attached in
        /// BuildTitleBar.
        /// </summary>
        readonly Timer _statusTimer = new Timer { Interval = 30000 };
        readonly RichTextBox _notes = new RichTextBox();
        /// <summary>
        /// The upper strip shows file checks and counts; the lower one shows bytes, speed and
        /// one-line messages from other flows.
        /// </summary>
        readonly ProgressStrip _filesStrip = new ProgressStrip(Theme.CyanDark, Theme.Cyan);
        readonly ProgressStrip _bytesStrip = new ProgressStrip(Theme.GoldDark, Theme.Heading);
        readonly GoldButton _settings = new GoldButton { Round = true };
        readonly GoldButton _start = new GoldButton();
        readonly RegionSetting _region;
        /// <summary>
        /// Created with empty text; ShowRegion fills in the label once the region has been loaded.
        /// </summary>
        readonly Button _regionButton = NewFlatButton("", Theme.Window, Theme.MutedText, Theme.Regular(9.5f));
        /// <summary>
        /// Used twice: as the button's tooltip, and split on '\n' into disabled lines at the bottom
        /// of the region menu.
        /// </summary>
        const string RegionNotice =
            "Experimental. This only tells us roughly where you play from.\n" +
            "It does not move you to another server: you keep your one\n" +
            "account, characters and items, and you still play with\n" +
            "everyone on BridaTec.";
        /// <summary>
        /// Only visible while the window is hidden for a running game; double-clicking it brings
        /// the launcher back.
        /// </summary>
        readonly NotifyIcon _tray = new NotifyIcon { Text = "BridaTec - starting the game..." };

        /// <summary>
        /// Builds its state in dependency order: the options first, then the server taken from
        /// them, then the clients that use that server. The region is loaded before the controls
        /// are built because BuildBottomBar ends in ShowRegion, which reads _region.Current.
        /// </summary>
        public LauncherForm(ClientEditOptions clientEdit = null)
        {
            _clientEdit = clientEdit ?? new ClientEditOptions();
            _updateServer = _clientEdit.UpdateServerUri ?? UpdateServer;
            _accounts = new AccountClient(_updateServer);
            _savedLogin = new SavedLogin(_gameDir);
            _region = new RegionSetting(_gameDir);
            _region.Load();

            Text = _clientEdit.IsTestMode ? "BridaTec — Client Edit Test" : "BridaTec";
            // Uses the icon of the running executable itself, and the tray icon reuses it below.
            Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(780, 420);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.Regular(9.5f);
            DoubleBuffered = true;

            // BuildBottomBar runs last and calls RefreshButtons, so START starts out disabled:
            // nothing is up to date and no one is logged in.
            BuildTitleBar();
            BuildLoginPanel();
            BuildNotesPanel();
            BuildBottomBar();

            MouseDown += (s, e) => DragWindow();
            // The Shown event is raised only once, so all the start-up work in OnFirstShownAsync
            // runs one time.
            Shown += async (s, e) => await OnFirstShownAsync();
            // The logo is a separate overlay window, so it has to be moved by hand whenever the
            // form moves.
            LocationChanged += (s, e) => PlaceLogo();
            _tray.Icon = Icon;
            _tray.DoubleClick += (s, e) => ShowFromTray();
            // On close the warm-up is stopped and the tray icon is disposed, so no icon is left
            // behind after the process has gone.
            FormClosed += (s, e) =>
            {
                _warmer.CancelAndReset();
                _tray.Dispose();
            };
        }

        // Hairline gold frame around the borderless window.
        protected override void OnPaint(PaintEventArgs e)
        {
            // Drawn after the base paint so the frame lies on top; Width - 1 and Height - 1 keep
            // the far edges inside the window, because GDI+ draws a rectangle one pixel wider and
            // taller than asked.
            base.OnPaint(e);
            using (var pen = new Pen(Theme.GoldDark))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        void BuildTitleBar()
        {
            // The window has no system caption, so each passive title element forwards MouseDown
            // to DragWindow to make the whole bar draggable.
            var wordmark = new PictureBox
            {
                Image = LoadImage("wordmark.png"), SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent, Bounds = new Rectangle(34, 4, 220, 44)
            };
            wordmark.MouseDown += (s, e) => DragWindow();

            var minimize = NewFlatButton("–", Theme.Window, Theme.Gold, Theme.Bold(11));
            minimize.SetBounds(590, 6, 32, 28);
            minimize.Click += (s, e) => WindowState = FormWindowState.Minimized;
            var close = NewFlatButton("✕", Theme.Window, Theme.Gold, Theme.Bold(10));
            close.SetBounds(624, 6, 32, 28);
            close.Click += (s, e) => Close();

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var versionLabel = NewLabel(string.Format("v{0}.{1}.{2}",
                version.Major, version.Minor, version.Build), Theme.Regular(8.5f), Theme.MutedText,
                new Point(256, 22));
            versionLabel.MouseDown += (s, e) => DragWindow();
            _serverStatus.SetBounds(380, 9, 200, 24);
            _serverStatus.MouseDown += (s, e) => DragWindow();
            _statusTimer.Tick += async (s, e) => await RefreshServerStatusAsync();
            Controls.AddRange(new Control[] { wordmark, versionLabel, _serverStatus, minimize, close });
        }

        void BuildLoginPanel()
        {
            var panel = NewPanel(new Rectangle(20, 44, 270, 262));
            var heading = NewLabel("LOGIN", Theme.Bold(12), Theme.Heading, new Point(20, 16));

            var userLabel = NewLabel("Username", Theme.Regular(9), Theme.MutedText, new Point(20, 54));
            _username.SetBounds(20, 74, 230, 30);
            _username.BlurWhenIdle = true;
            var passLabel = NewLabel("Password", Theme.Regular(9), Theme.MutedText, new Point(20, 108));
            _password.SetBounds(20, 128, 230, 30);

            _remember.Text = "Remember me";
            _remember.ForeColor = Theme.MutedText;
            _remember.Font = Theme.Regular(9);
            _remember.BackColor = Color.Transparent;
            _remember.SetBounds(20, 164, 200, 22);

            _login.Text = "LOG IN";
            _login.Font = Theme.Bold(10.5f);
            _login.SetBounds(20, 190, 230, 38);
            _login.Click += async (s, e) => await LogInAsync();

            _loginStatus.SetBounds(20, 232, 230, 22);
            _loginStatus.ForeColor = Theme.MutedText;
            _loginStatus.Font = Theme.Regular(8.5f);

            // Pressing Return in the password box logs in; SuppressKeyPress keeps the key from
            // also reaching the text box.
            _password.Box.KeyDown += async (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                await LogInAsync();
            };

            panel.Controls.AddRange(new Control[]
                { heading, userLabel, _username, passLabel, _password, _remember, _login, _loginStatus });
            Controls.Add(panel);
        }

        void BuildNotesPanel()
        {
            var panel = NewPanel(new Rectangle(306, 44, 454, 262));
            var heading = NewLabel("UPDATES / PATCH NOTES", Theme.Bold(12), Theme.Heading, new Point(18, 16));
            // Built-in scroll bars are off; the GoldScrollBar next to the box scrolls it instead.
            _notes.SetBounds(18, 50, 400, 196);
            _notes.ReadOnly = true;
            _notes.BorderStyle = BorderStyle.None;
            _notes.BackColor = Theme.Panel;
            _notes.ForeColor = Theme.Text;
            _notes.Font = Theme.Regular(9.5f);
            _notes.ScrollBars = RichTextBoxScrollBars.None;
            _notes.TabStop = false;
            // Stays until LoadPatchNotesAsync replaces it with the notes or with the not-available
            // message.
            _notes.Text = "Loading...";
            var scrollBar = new GoldScrollBar(_notes, LoadImage("scrollbar.png"))
            {
                Bounds = new Rectangle(422, 50, 14, 196)
            };
            panel.Controls.AddRange(new Control[] { heading, _notes, scrollBar });
            Controls.Add(panel);
        }

        void BuildBottomBar()
        {
            _filesStrip.SetBounds(20, 326, 470, 30);
            _bytesStrip.SetBounds(20, 366, 470, 30);

            _settings.Text = "\uE713"; // cog in the Segoe MDL2 symbol font
            _settings.Font = new Font("Segoe MDL2 Assets", 15F);
            _settings.ForeColor = Theme.Heading;
            _settings.SetBounds(512, 326, 46, 46);
            new ToolTip().SetToolTip(_settings, "Settings");
            var settingsMenu = GoldMenuRenderer.NewMenu();
            // Runs the full update again; UpdateGameAsync returns at once if an update is already
            // running.
            settingsMenu.Items.Add("Check game files", null, async (s, e) => await UpdateGameAsync());
            // The menu opens just under the gear button, its top at the button's height.
            _settings.Click += (s, e) => settingsMenu.Show(_settings, new Point(0, _settings.Height));

            _start.Text = "START";
            _start.Font = Theme.Bold(20);
            _start.SetBounds(570, 318, 190, 62);
            _start.Click += async (s, e) => await StartGameAsync();

            // Built before the controls are added so that _regionButton is in the same AddRange
            // batch with its text already set.
            BuildRegionButton();
            Controls.AddRange(new Control[] { _filesStrip, _bytesStrip, _settings, _start, _regionButton });
            RefreshButtons();
        }

        void BuildRegionButton()
        {
            // Flat like the rest of the window: the default button face
            // is the light grey the tinted menu was never meant to meet.
            _regionButton.SetBounds(570, 384, 190, 26);
            _regionButton.FlatAppearance.MouseOverBackColor = Theme.Window;
            _regionButton.FlatAppearance.MouseDownBackColor = Theme.Window;
            _regionButton.MouseEnter += (s, e) => _regionButton.ForeColor = Theme.Heading;
            _regionButton.MouseLeave += (s, e) => _regionButton.ForeColor = Theme.MutedText;
            new ToolTip().SetToolTip(_regionButton, RegionNotice);

            // The menu is built once and reused; its check marks are refreshed each time it opens.
            var menu = BuildRegionMenu();
            _regionButton.Click += (s, e) =>
                menu.Show(_regionButton, new Point(0, _regionButton.Height));
            ShowRegion();
        }

        ContextMenuStrip BuildRegionMenu()
        {
            var menu = GoldMenuRenderer.NewMenu();
            // One item per PlayRegion value, in declaration order; the Tag keeps the value for the
            // Opening handler.
            foreach (PlayRegion region in Enum.GetValues(typeof(PlayRegion)))
            {
                var item = new ToolStripMenuItem(RegionMenuText(region)) { Tag = region };
                // Each handler captures its own loop value, so every item saves its own region.
                item.Click += (s, e) => ChooseRegion(region);
                menu.Items.Add(item);
            }

            // The legend is only a legend: it switches nothing.
            menu.Items.Add(new ToolStripSeparator());
            foreach (string note in RegionNotice.Split('\n'))
            {
                menu.Items.Add(new ToolStripMenuItem(note) { Enabled = false });
            }

            // The separator and legend lines have no Tag, so the cast gives null and only the
            // region items get a check mark, set on the one equal to _region.Current.
            menu.Opening += (s, e) =>
            {
                foreach (ToolStripItem item in menu.Items)
                {
                    var region = item.Tag as PlayRegion?;
                    if (region.HasValue)
                        ((ToolStripMenuItem)item).Checked = region.Value == _region.Current;
                }
            };
            return menu;
        }

        /// <summary>
        /// Europe and LatinAmerica have their own labels; every other value, Auto included, gets
        /// the recommended-auto label.
        /// </summary>
        static string RegionMenuText(PlayRegion region)
        {
            switch (region)
            {
                case PlayRegion.Europe: return "Europe (EU)";
                case PlayRegion.LatinAmerica: return "Latin America (LatAm)";
                default: return "Auto (recommended)";
            }
        }

        /// <summary>
        /// A save failure is reported on the lower strip and not thrown; ShowRegion runs either way
        /// and shows whatever _region.Current holds after the attempt.
        /// </summary>
        void ChooseRegion(PlayRegion region)
        {
            try
            {
                _region.Save(region);
            }
            catch (Exception ex)
            {
                _bytesStrip.SetProgress(0, "Could not save the region: " + Describe(ex), "");
            }
            ShowRegion();
        }

        void ShowRegion()
        {
            _regionButton.Text =
                "Region: " + RegionSetting.ShortName(_region.Current) + "  ▾";
        }

        async Task OnFirstShownAsync()
        {
            // The logo overlay is created here, not in the constructor, and shown with this form
            // as owner once the form is on screen.
            _logo = new LogoOverlay(LoadImage("logo.png"), new Size(LogoSize, LogoSize));
            _logo.Show(this);
            PlaceLogo();
            _statusTimer.Start();

            // Started but not awaited yet, so the status request runs while the saved login loads
            // and the files are checked.
            var status = RefreshServerStatusAsync();

            _savedLogin.Load();
            _username.Box.Text = _savedLogin.Username;
            _password.Box.Text = _savedLogin.Password;
            // The box is ticked only when a user name was saved, so an empty saved name leaves it
            // unticked.
            _remember.Checked = _savedLogin.Username.Length > 0;

            Task notes = LoadPatchNotesAsync();
            // Awaited before the automatic login, so LogInAsync sees _upToDate and can apply
            // Client Edit choices. Until then the update's theme lookup uses the credentials
            // already filled into the boxes.
            await UpdateGameAsync();
            // Logs in by itself only when a password was filled in, which happens when the saved
            // login held one.
            if (_password.Box.Text.Length > 0)
                await LogInAsync(); // remember me saves both
            await notes;
            await status;
            // The warm-up is started only if the update succeeded and no other flow, such as a
            // game start, has taken the launcher by then.
            if (_upToDate && !_busy)
                _warmer.BeginBackground(_gameDir);
        }

        /// <summary>
        /// Any failure shows the server as unreachable: timeout, connection error, non-success
        /// status or a parse error. The 5-second timeout keeps the 30-second timer from stacking
        /// requests.
        /// </summary>
        async Task RefreshServerStatusAsync()
        {
            try
            {
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    // The ticks make each URL unique, so an HTTP cache between here and the server
                    // cannot return an old status.
                    string cacheBuster = DateTime.UtcNow.Ticks.ToString();
                    using (var answer = await http.GetAsync(new Uri(_updateServer, "status.json?t=" + cacheBuster)))
                    {
                        answer.EnsureSuccessStatusCode();
                        string body = await answer.Content.ReadAsStringAsync();
                        // The server's Date header is passed as the reference time, with the local
                        // UTC clock used when the header is missing.
                        _serverStatus.Show(ServerStatus.Parse(body, answer.Headers.Date ?? DateTimeOffset.UtcNow));
                    }
                }
            }
            catch (Exception)
            {
                _serverStatus.Show(ServerStatus.Unreachable);
            }
        }

        /// <summary>
        /// Updates the game in order: the manifest, a possible self-update, the theme choice, the
        /// file sync, then the Client Edit choices. Any exception ends on the strips with _upToDate
        /// still false, so START stays disabled; the finally block always clears _busy and restarts
        /// the warm-up only after a full sync.
        /// </summary>
        async Task UpdateGameAsync()
        {
            if (_busy) return;
            // Test mode downloads nothing: a stub manifest points the game's auth server at the
            // update host, and the existing local files count as current.
            if (_clientEdit.SkipLiveUpdate)
            {
                _manifest = new Manifest { AuthServer = _updateServer.Host };
                _filesStrip.SetProgress(1, "Client Edit test mode — local staged files kept.", "TEST");
                _bytesStrip.SetProgress(1, string.Format("Preview site: {0}", _clientEdit.SiteBaseUri), "");
                _upToDate = true;
                RefreshButtons();
                return;
            }
            // The warm-up is cancelled before any file is touched, and the buttons are disabled
            // before the first await on the network.
            await _warmer.CancelAndResetAsync();
            _busy = true;
            _upToDate = false;
            RefreshButtons();
            var updater = new Updater(_updateServer, _gameDir);
            try
            {
                _filesStrip.SetProgress(0, "Contacting the update server...", "");
                _bytesStrip.SetProgress(0, "", "");
                _manifest = await updater.FetchManifestAsync();
                // A true result means a newer launcher has taken over, so this window closes and
                // the rest of the update is skipped.
                if (await updater.UpdateSelfAsync(_manifest.Launcher))
                {
                    Close();
                    return;
                }

                ClientEditChoice prefetched = null;
                // Used as the theme when Client Edit is off; otherwise replaced by the player's
                // server-side choice, or by the locally recorded theme if no credentials are
                // available.
                string theme = "gold";
                if (_clientEdit.Enabled)
                {
                    // Fetch the player's active theme before the base sync
                    // so only the selected theme's files are downloaded.
                    string username = _loggedInUser ?? _username.Box.Text.Trim();
                    string password = _loggedInUser != null ? _loggedInPassword : _password.Box.Text;
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                    {
                        prefetched = await new ClientEditSync(_clientEdit.SiteBaseUri, _gameDir, _clientEdit.PacksBaseUri)
                            .FetchChoiceAsync(username, password);
                        theme = prefetched.EffectiveDownloadTheme;
                    }
                    else
                    {
                        theme = ClientEditSync.PeekLocalDownloadTheme(_gameDir);
                    }
                }

                var speed = new SpeedMeter();
                // The Progress object is created on the UI thread, so ShowProgress runs there and
                // can touch the strips; one SpeedMeter per sync keeps the speed window fresh.
                await updater.SyncAsync(_manifest, theme, new Progress<SyncProgress>(p => ShowProgress(p, speed)));
                _filesStrip.SetProgress(1, "The game is up to date.", "100%");
                _bytesStrip.SetProgress(1, "No downloads needed.", "");
                _upToDate = true;

                // Runs only when a login has completed by this point; otherwise LogInAsync applies
                // the choices later, once _upToDate is true.
                if (_clientEdit.Enabled && _loggedInUser != null && _loggedInPassword != null)
                {
                    // Apply the player's Client Edit choices on top of the
                    // files the sync just wrote.
                    var sync = new ClientEditSync(_clientEdit.SiteBaseUri, _gameDir, _clientEdit.PacksBaseUri);
                    // Reuses the choice fetched before the sync when there is one, saving a second
                    // request.
                    var choice = prefetched ?? await sync.FetchChoiceAsync(_loggedInUser, _loggedInPassword);
                    var result = await sync.ApplyChoiceAsync(choice);
                    _bytesStrip.SetProgress(1, result.Summary, "");
                }
            }
            catch (Exception ex)
            {
                _filesStrip.SetProgress(0, "Update failed (S4R-1004): " + Describe(ex), "");
                _bytesStrip.SetProgress(0, "Use the gear button > Check game files to try again.", "");
            }
            finally
            {
                _busy = false;
                RefreshButtons();
                if (_upToDate)
                    _warmer.BeginBackground(_gameDir);
            }
        }

        // Pulls the files of the selected theme while the launcher is
        // open, so a new choice takes effect without a restart.
        async Task SyncSelectedThemeAsync(string selectedTheme)
        {
            if (_clientEdit.SkipLiveUpdate || _manifest == null) return;
            // Pause the background warm-up before the sync rewrites files.
            await _warmer.PauseBackgroundAsync();

            bool wasBusy = _busy;
            _busy = true;
            RefreshButtons();
            try
            {
                var updater = new Updater(_updateServer, _gameDir);
                var speed = new SpeedMeter();
                SyncSummary summary = await updater.SyncAsync(
                    _manifest, selectedTheme,
                    new Progress<SyncProgress>(p => ShowProgress(p, speed)));

                // The warm-up is cancelled and reset only when the sync actually wrote files; if
                // nothing was downloaded it stays only paused.
                if (summary.DownloadedFiles > 0)
                    await _warmer.CancelAndResetAsync();

                _filesStrip.SetProgress(1, "The game is up to date.", "100%");
                if (summary.DownloadedFiles > 0)
                {
                    // For example, 1,234 files totalling 52,428,800 bytes show as "Downloaded
                    // 1,234 theme files (50.0 MB).".
                    _bytesStrip.SetProgress(1, string.Format("Downloaded {0:N0} theme files ({1:0.0} MB).",
                        summary.DownloadedFiles, Megabytes(summary.DownloadedBytes)), "");
                }
            }
            finally
            {
                _busy = wasBusy;
                RefreshButtons();
            }
        }

        /// <summary>
        /// Turns cumulative byte counts into a download speed that is recalculated at most once per
        /// second of the clock it starts at creation.
        /// </summary>
        sealed class SpeedMeter
        {
            readonly Stopwatch _clock = Stopwatch.StartNew();
            long _windowStartBytes;
            double _windowStartSeconds;
            double _current;

            // Averaged over a second at a time: reacting to every chunk
            // makes the readout twitch instead of reporting.
            public double MegabytesPerSecond(long doneBytes)
            {
                // Traced: a first call at 1.5 s with 3 MB done gives 3 / 1.5 = 2.0 MB/s and starts
                // a new window there; calls within the next second return 2.0. Before the first
                // full second, 0 is returned.
                double elapsed = _clock.Elapsed.TotalSeconds - _windowStartSeconds;
                if (elapsed >= 1)
                {
                    _current = Megabytes(doneBytes - _windowStartBytes) / elapsed;
                    _windowStartBytes = doneBytes;
                    _windowStartSeconds = _clock.Elapsed.TotalSeconds;
                }
                return _current;
            }
        }

        void ShowProgress(SyncProgress progress, SpeedMeter speed)
        {
            // A Total of 0 counts as finished (fraction 1) rather than dividing by zero, so an
            // empty check shows 100%.
            double filesFraction = progress.Total == 0 ? 1 : (double)progress.Done / progress.Total;
            // While checking, only the upper strip moves, by file count; the lower strip keeps its
            // last text.
            if (!progress.IsDownloading)
            {
                _filesStrip.SetProgress(filesFraction,
                    string.Format("Checking game files {0:N0} / {1:N0}", progress.Done, progress.Total),
                    Percent(filesFraction));
                return;
            }

            // While downloading, both strips follow bytes rather than files, so one large file
            // moves the bar in proportion: 256 MB of 1,024 MB gives 0.25 and "25%".
            double bytesFraction = progress.TotalBytes == 0 ? 1 : (double)progress.DoneBytes / progress.TotalBytes;
            _filesStrip.SetProgress(bytesFraction,
                string.Format("Updating {0:N0} / {1:N0} files", progress.Done, progress.Total),
                Percent(bytesFraction));
            _bytesStrip.SetProgress(bytesFraction,
                string.Format("{0:N0} MB / {1:N0} MB", Megabytes(progress.DoneBytes), Megabytes(progress.TotalBytes)),
                string.Format("{0:0.0} MB/s", speed.MegabytesPerSecond(progress.DoneBytes)));
        }

        /// <summary>
        /// Logs in with the text boxes; on success it records the credentials, saves or forgets
        /// them according to the Remember box, and, if the files are current, syncs and applies the
        /// Client Edit theme. The login button stays disabled until the attempt ends, and any
        /// exception, a theme sync failure included, is shown as a login failure.
        /// </summary>
        async Task LogInAsync()
        {
            // The user name is trimmed but the password is not, so spaces inside a password are
            // kept.
            string username = _username.Box.Text.Trim();
            string password = _password.Box.Text;
            if (username.Length == 0 || password.Length == 0)
            {
                ShowLoginStatus("Enter your username and password.", Theme.Error);
                return;
            }
            _login.Enabled = false;
            ShowLoginStatus("Logging in...", Theme.MutedText);
            try
            {
                var result = await _accounts.LoginAsync(username, password);
                if (!result.ok)
                {
                    // A rejected login clears the user, which disables START through
                    // RefreshButtons even after an earlier successful login.
                    _loggedInUser = null;
                    string code = StartupFaultCardInfo.PrelaunchCodeForLoginError(result.error);
                    ShowLoginStatus(code + ": " + result.error, Theme.Error);
                    return;
                }
                _loggedInUser = username;
                _loggedInPassword = password;
                // The saved login only changes after the server has accepted the credentials, so a
                // failed attempt keeps the earlier saved login.
                if (_remember.Checked)
                    _savedLogin.Save(username, password);
                else
                    _savedLogin.Forget();
                _loginStatus.ShowWithSecret("Logged in as ", username, ".", Theme.Success);

                // Skipped while an update is still running (_upToDate is false); in that case the
                // update's own step after the sync picks up the login.
                if (_clientEdit.Enabled && _upToDate)
                {
                    var sync = new ClientEditSync(_clientEdit.SiteBaseUri, _gameDir, _clientEdit.PacksBaseUri);
                    var choice = await sync.FetchChoiceAsync(username, password);
                    await SyncSelectedThemeAsync(choice.EffectiveDownloadTheme);
                    var applied = await sync.ApplyChoiceAsync(choice);
                    _bytesStrip.SetProgress(1, applied.Summary, "");
                    _warmer.BeginBackground(_gameDir);
                }
            }
            catch (Exception ex)
            {
                ShowLoginStatus("Login failed: " + Describe(ex), Theme.Error);
            }
            finally
            {
                _login.Enabled = true;
                // Runs on every path, so START becomes enabled as soon as a login succeeds on
                // files that are already current.
                RefreshButtons();
            }
        }

        /// <summary>
        /// Starts the game through TicketRefreshFlow, which receives three delegates: one that logs
        /// in again for a fresh ticket, one that prepares the files, and one that launches with the
        /// ticket. _busy stays true for the whole attempt and is cleared in the finally block,
        /// which runs even after Close().
        /// </summary>
        async Task StartGameAsync()
        {
            _busy = true;
            _start.Enabled = false;
            _settings.Enabled = false;
            try
            {
                TicketRefreshFlow.Result outcome;
                try
                {
                    // Set only by the launch delegate, so it stays null if the flow stops before
                    // launching.
                    GameStartOutcome launched = null;
                    outcome = await TicketRefreshFlow.RunAsync(
                        async () =>
                        {
                            // A new login is made with the stored credentials and not the text
                            // boxes, so edits made after logging in have no effect here.
                            var result = await _accounts.LoginAsync(_loggedInUser, _loggedInPassword);
                            return new TicketRefreshFlow.TicketAnswer
                            {
                                Ok = result.ok,
                                Ticket = result.ticket,
                                Error = result.error
                            };
                        },
                        async () =>
                        {
                            if (_clientEdit.Enabled)
                            {
                                _bytesStrip.SetProgress(0.05, "Syncing Client Edit choices...", "");
                                var sync = new ClientEditSync(_clientEdit.SiteBaseUri, _gameDir, _clientEdit.PacksBaseUri);
                                var choice = await sync.FetchChoiceAsync(_loggedInUser, _loggedInPassword);
                                await SyncSelectedThemeAsync(choice.EffectiveDownloadTheme);
                                var result = await sync.ApplyChoiceAsync(choice);
                                _bytesStrip.SetProgress(0.95, result.Summary, "");
                            }
                            // Finish warming the game files before the launch.
                            _bytesStrip.SetProgress(0, "Preparing the game...", "");
                            await _warmer.CompleteForStartAsync(_gameDir, new Progress<double>(p =>
                                _bytesStrip.SetProgress(p, "Preparing the game...", Percent(p))));
                        },
                        async freshTicket =>
                        {
                            _bytesStrip.SetProgress(1.0, "Starting the game, it will log you in automatically...", "");
                            DefaultOptions.ApplyIfChanged(_gameDir);
                            HideToTray();
                            launched = await GameStarter.StartAsync(
                                _gameDir, _manifest.AuthServer, _loggedInUser, freshTicket);
                        });
                    // A failed flow brings the window back and shows the error with its prelaunch
                    // code in the login status line.
                    if (!outcome.Succeeded)
                    {
                        ShowFromTray();
                        string stopCode = StartupFaultCardInfo.PrelaunchCodeForLoginError(outcome.Error);
                        ShowLoginStatus(stopCode + ": " + outcome.Error, Theme.Error);
                        return;
                    }

                    // The game showed its own error and exited; the launcher stays open with START
                    // enabled again, and an empty code is shown as "startup error".
                    if (launched != null && launched.ErrorShownInGame)
                    {
                        // The game showed its own error and closed: let
                        // the player try again from the launcher.
                        ShowFromTray();
                        string errorCode = string.IsNullOrEmpty(launched.Code) ? "startup error" : launched.Code;
                        _bytesStrip.SetProgress(0, "Game closed after " + errorCode + ". Press START to try again.", "");
                        return;
                    }
                    // Only a launch without an in-game error closes the launcher.
                    Close();
                }
                catch (StartupCrashException ex)
                {
                    ShowFromTray();
                    _bytesStrip.SetProgress(0, ex.FaultInfo.Code + ": " + ex.FaultInfo.Title, "");
                    using (var dialog = new StartupCrashDialog(ex.FaultInfo))
                        dialog.ShowDialog(this);
                }
                catch (Exception ex)
                {
                    ShowFromTray();
                    _bytesStrip.SetProgress(0, "Could not start the game: " + Describe(ex), "");
                }
            }
            finally
            {
                _busy = false;
                RefreshButtons();
            }
        }

        /// <summary>
        /// Patch notes allow 15 seconds, longer than the status check, and any failure replaces the
        /// loading text with a not-available line.
        /// </summary>
        async Task LoadPatchNotesAsync()
        {
            try
            {
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    string cacheBuster = DateTime.UtcNow.Ticks.ToString();
                    string text = await http.GetStringAsync(new Uri(_updateServer, "patch-notes.txt?t=" + cacheBuster));
                    ShowPatchNotes(text);
                }
            }
            catch (Exception)
            {
                _notes.Text = "Patch notes are not available right now.";
            }
        }

        /// <summary>
        /// Only the start of the line is checked: a line beginning with four digits, a dash, two
        /// digits, a dash and two digits is a heading even if more text follows.
        /// </summary>
        static readonly Regex DateLine = new Regex(@"^\d{4}-\d{2}-\d{2}");

        /// <summary>
        /// The font and colour are set on the empty selection before each append, so the appended
        /// line takes them. Carriage returns are removed so CRLF and LF text split the same way.
        /// Every "- " inside a line also becomes a bullet, and each line ends with a newline, so
        /// text ending in a newline adds a blank last line.
        /// </summary>
        void ShowPatchNotes(string text)
        {
            _notes.Clear();
            foreach (string rawLine in text.Replace("\r", "").Split('\n'))
            {
                bool isDate = DateLine.IsMatch(rawLine);
                _notes.SelectionFont = isDate ? Theme.Bold(9.5f) : Theme.Regular(9.5f);
                _notes.SelectionColor = isDate ? Theme.Amber : Theme.Text;
                _notes.AppendText(rawLine.Replace("- ", "•  ") + "\n");
            }
            // Moves the caret back to the start so the box is not left scrolled to the end of the
            // appended text.
            _notes.SelectionStart = 0;
        }

        void RefreshButtons()
        {
            // The gear follows _busy alone; START needs all three conditions in the next line.
            _settings.Enabled = !_busy;
            // START waits for both: an up-to-date game AND a login. No Play Offline.
            _start.Enabled = _upToDate && !_busy && _loggedInUser != null;
        }

        void ShowLoginStatus(string text, Color color)
        {
            _loginStatus.ShowMessage(text, color);
        }

        /// <summary>
        /// The tray icon is made visible before the window hides, so there is always a way to bring
        /// the launcher back.
        /// </summary>
        void HideToTray()
        {
            _tray.Visible = true;
            if (_logo != null) _logo.Hide();
            Hide();
        }

        void ShowFromTray()
        {
            // Returns at once when already visible, so the failure paths can call it even if the
            // window was never hidden.
            if (Visible) return;
            Show();
            if (_logo != null) _logo.Show(this);
            PlaceLogo();
            Activate();
            _tray.Visible = false;
        }

        void PlaceLogo()
        {
            // The overlay is placed at Right - 115, Top - 65, so it straddles the top-right corner
            // and extends past the window's frame.
            if (_logo != null)
                _logo.MoveTo(new Point(Right - LogoSize / 2 - 30, Top - LogoSize / 2 + 20));
        }

        /// <summary>
        /// Loads an embedded resource named with the namespace prefix, for example
        /// BridaTec.Launcher.logo.png for "logo.png".
        /// </summary>
        static Bitmap LoadImage(string name)
        {
            // The copy owns its pixels: a Bitmap read from a stream needs the stream for its life.
            using (Stream s = typeof(LauncherForm).Assembly
                .GetManifestResourceStream("BridaTec.Launcher." + name))
            using (var image = new Bitmap(s))
                return new Bitmap(image);
        }

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        void DragWindow()
        {
            // Mouse capture is released first so that the message below can start the system's
            // window move from this mouse press.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); // move window
        }

        GoldPanel NewPanel(Rectangle bounds)
        {
            // Panels forward MouseDown as well, so empty panel space can drag the window too.
            var panel = new GoldPanel { Bounds = bounds };
            panel.MouseDown += (s, e) => DragWindow();
            return panel;
        }

        static Label NewLabel(string text, Font font, Color color, Point location)
        {
            return new Label { Text = text, Font = font, ForeColor = color, AutoSize = true, Location = location, BackColor = Color.Transparent };
        }

        static Button NewFlatButton(string text, Color back, Color fore, Font font)
        {
            // Zero border and no tab stop make these text-only buttons, which Enter and Tab never
            // reach.
            return new Button
            {
                Text = text, BackColor = back, ForeColor = fore, Font = font,
                FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, TabStop = false,
                Cursor = Cursors.Hand
            };
        }

        // Unwrap aggregate exceptions so the status line names the actual cause.
        static string Describe(Exception ex)
        {
            // Flatten unwraps nested aggregates, and only the first inner exception is shown; an
            // aggregate with no inner exception is described by itself.
            var aggregate = ex as AggregateException;
            if (aggregate != null)
                ex = aggregate.Flatten().InnerException ?? ex;
            // An IOException gets a hint added because the game holding its files open is a likely
            // cause when the launcher rewrites them.
            if (ex is IOException)
                return ex.Message + " (Is the game still running?)";
            return ex.Message;
        }

        // Formats a 0..1 progress value as a whole percentage for the bar.
        static string Percent(double fraction)
        {
            // Rounds to the nearest whole percent, so 0.256 shows as "26%" and 0.999 as "100%".
            return string.Format("{0:0}%", fraction * 100);
        }

        // Formats bytes as megabytes for the bottom progress strip.
        static double Megabytes(long bytes)
        {
            // Uses binary megabytes: 1,048,576 bytes is 1.0 and 5,242,880 bytes is 5.0.
            return bytes / (1024.0 * 1024.0);
        }

    }
}
