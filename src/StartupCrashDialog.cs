/*
 * Shows a borderless start-error card for a StartupFaultCardInfo. The constructor loads the assets
 * before it builds the child controls: a sprite bitmap from a manifest resource, and two embedded
 * fonts placed in a PrivateFontCollection through unmanaged buffers. OnPaint draws the border, the
 * hexagon badge, the title and the code/meta row itself. Labels and buttons below carry the
 * sentence, hint, support prompt and actions. When a resource is missing, a GDI+ hexagon and Theme
 * fonts take its place. The unmanaged font buffers stay allocated until Dispose frees them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BridaTec.Launcher
{
    /// <summary>
    /// Start-error card, rendered from the embedded sprite sheet with Barlow Condensed.
    /// </summary>
    internal sealed class StartupCrashDialog : Form
    {
        /// <summary>
        /// Colours for the painted text, body labels and card frame.
        /// </summary>
        private static readonly Color TitleRed = Color.FromArgb(255, 114, 93);
        private static readonly Color CodeCoral = Color.FromArgb(255, 171, 146);
        private static readonly Color MetaWarm = Color.FromArgb(241, 203, 189);
        private static readonly Color BodyRose = Color.FromArgb(237, 181, 172);
        private static readonly Color SupportWarm = Color.FromArgb(214, 196, 182);
        private static readonly Color DismissLight = Color.FromArgb(233, 220, 203);
        private static readonly Color CardBg = Color.FromArgb(20, 17, 16);
        private static readonly Color CardBorder = Color.FromArgb(148, 70, 62);

        /// <summary>
        /// Card data used by the constructor, by every paint pass and by the button handlers.
        /// </summary>
        private readonly StartupFaultCardInfo _info;
        private Image _hexSprite;     // start-error sprite sheet (launcher assembly resource)
        private Font _titleFont;      // Barlow Condensed Bold
        private Font _codeFont;       // Barlow Condensed SemiBold
        private Font _metaFont;
        /// <summary>
        /// One status line shared by several handlers: it starts with the stage text and is later
        /// replaced by the copy confirmation or the missing-log message.
        /// </summary>
        private readonly Label _copiedNotice = new Label();
        private readonly PrivateFontCollection _fonts = new PrivateFontCollection();
        /// <summary>
        /// Pointers handed to AddMemoryFont are kept here so they can be freed in Dispose, after
        /// the font collection.
        /// </summary>
        private readonly List<IntPtr> _fontBuffers = new List<IntPtr>();

        public StartupCrashDialog(StartupFaultCardInfo info)
        {
            _info = info;
            // The window caption carries the fault code even though the form has no visible title
            // bar.
            Text = "BridaTec — " + info.Code;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 312);
            BackColor = CardBg;
            ForeColor = Theme.Text;
            // With KeyPreview, Escape reaches the form's KeyDown handler even when a button has
            // focus.
            KeyPreview = true;
            DoubleBuffered = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // LoadAssets must run before the form is first painted, because OnPaint uses the
            // sprite and the three fonts without null checks on the fonts.
            LoadAssets();
            BuildContent();
        }

        /// <summary>
        /// Each asset fails on its own: a missing sprite leaves _hexSprite null, and missing fonts
        /// fall through to Theme fonts.
        /// </summary>
        private void LoadAssets()
        {
            Assembly asm = Assembly.GetExecutingAssembly();

            // Sprite sheet (hexagon badge + "!")
            try
            {
                // A null stream, meaning the resource is absent, leaves _hexSprite null. The image
                // is copied into a new Bitmap so it stays usable after the stream and the source
                // image are disposed.
                using (Stream s = asm.GetManifestResourceStream("BridaTec.Launcher.start-error.png"))
                {
                    if (s != null)
                        using (Image image = Image.FromStream(s))
                            _hexSprite = new Bitmap(image);
                }
            }
            catch { /* fall back to GDI drawing */ }

            // Barlow Condensed from the launcher assembly
            LoadEmbeddedFont(asm, "BridaTec.Launcher.BarlowCondensed-Bold.ttf");
            LoadEmbeddedFont(asm, "BridaTec.Launcher.BarlowCondensed-SemiBold.ttf");

            // A family whose name contains "SemiBold" becomes semi. Any other family whose name
            // contains "Barlow" becomes barlow. If several match, the last one wins.
            FontFamily barlow = null, semi = null;
            foreach (FontFamily ff in _fonts.Families)
            {
                if (ff.Name.IndexOf("SemiBold", StringComparison.OrdinalIgnoreCase) >= 0) semi = ff;
                else if (ff.Name.IndexOf("Barlow", StringComparison.OrdinalIgnoreCase) >= 0) barlow = ff;
            }

            // The title is 26px bold Barlow, or Theme.Bold(16f) when no Barlow family loaded.
            _titleFont = barlow != null
                ? new Font(barlow, 26f, FontStyle.Bold, GraphicsUnit.Pixel)
                : Theme.Bold(16f);

            // There are three tiers: SemiBold for both the code and meta fonts, otherwise Barlow
            // bold/regular, otherwise Theme fonts at 11.5.
            if (semi != null)
            {
                _codeFont = new Font(semi, 18f, FontStyle.Regular, GraphicsUnit.Pixel);
                _metaFont = new Font(semi, 18f, FontStyle.Regular, GraphicsUnit.Pixel);
            }
            else if (barlow != null)
            {
                _codeFont = new Font(barlow, 18f, FontStyle.Bold, GraphicsUnit.Pixel);
                _metaFont = new Font(barlow, 18f, FontStyle.Regular, GraphicsUnit.Pixel);
            }
            else
            {
                _codeFont = Theme.Bold(11.5f);
                _metaFont = Theme.Regular(11.5f);
            }
        }

        /// <summary>
        /// Reads the whole resource into a byte array and copies it into CoTaskMem memory. The
        /// pointer is recorded before AddMemoryFont is called, so Dispose still frees it if
        /// registration throws. A missing resource returns quietly, and exceptions are swallowed.
        /// </summary>
        private void LoadEmbeddedFont(Assembly asm, string resourceName)
        {
            try
            {
                using (Stream s = asm.GetManifestResourceStream(resourceName))
                {
                    if (s == null) return;
                    byte[] data = new byte[s.Length];
                    int off = 0;
                    // The loop exists because Stream.Read may return fewer bytes than requested. A
                    // return of 0 or less stops it.
                    while (off < data.Length)
                    {
                        int n = s.Read(data, off, data.Length - off);
                        if (n <= 0) break;
                        off += n;
                    }
                    IntPtr p = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, p, data.Length);
                    _fontBuffers.Add(p);
                    _fonts.AddMemoryFont(p, data.Length);
                }
            }
            catch { /* font unavailable — fall back to system font */ }
        }

        /// <summary>
        /// Managed fonts, the sprite and the collection are disposed only when disposing is true.
        /// The unmanaged buffers are freed on both paths, after _fonts. The list is then cleared so
        /// a second call frees nothing twice.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_hexSprite != null) _hexSprite.Dispose();
                if (_titleFont != null) _titleFont.Dispose();
                if (_codeFont != null) _codeFont.Dispose();
                if (_metaFont != null) _metaFont.Dispose();
                _fonts.Dispose();
            }
            foreach (IntPtr p in _fontBuffers)
                Marshal.FreeCoTaskMem(p);
            _fontBuffers.Clear();
            base.Dispose(disposing);
        }

        // Card border, a 52px hexagon "!" badge, a centred red title and the
        // code / token / timestamp row beneath it.
        protected override void OnPaint(PaintEventArgs e)
        {
            // High-quality smoothing and interpolation keep the scaled sprite and the anti-aliased
            // Barlow text sharp.
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            // The rectangle at 1,1 with size Width-3 by Height-3 keeps the 2px pen inside the
            // form. At a width of 560 it spans x 1 to 558.
            using (Pen border = new Pen(CardBorder, 2f))
                g.DrawRectangle(border, 1, 1, Width - 3, Height - 3);

            // The 52px badge is centred horizontally at y 18. With a 560px client width, x = (560
            // - 52) / 2 = 254.
            Rectangle hex = new Rectangle((ClientSize.Width - 52) / 2, 18, 52, 52);
            if (_hexSprite != null)
                g.DrawImage(_hexSprite, hex);
            else
                DrawFallbackHex(g, hex);

            // GenericTypographic drops the default padding. MeasureTrailingSpaces makes the
            // measured width include the spaces around the separators in metaText. NoWrap keeps
            // each string on one line within the 1000px layout width.
            using (StringFormat fmt = new StringFormat(StringFormat.GenericTypographic))
            {
                fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;

                SizeF titleSize = g.MeasureString(_info.Title, _titleFont, 1000, fmt);
                // The title is centred by its measured width and drawn at y 78, below the badge.
                float titleX = (ClientSize.Width - titleSize.Width) / 2f;
                using (SolidBrush brush = new SolidBrush(TitleRed))
                    g.DrawString(_info.Title, _titleFont, brush, titleX, 78f, fmt);

                // "S4R-xxxx · TOKEN · timestamp": coral code, warm meta.
                string codeText = _info.Code;
                // With no token, the meta part is only the separator and the timestamp.
                string metaText = "  ·  " + (string.IsNullOrEmpty(_info.Token)
                    ? _info.Timestamp
                    : _info.Token + "  ·  " + _info.Timestamp);
                SizeF codeSize = g.MeasureString(codeText, _codeFont, 1000, fmt);
                SizeF metaSize = g.MeasureString(metaText, _metaFont, 1000, fmt);
                // Code and meta are centred as one unit, and meta is drawn right after the code.
                // For example, a code 80px wide and meta 200px wide give codeX = (560 - 280) / 2 =
                // 140, with meta starting at 220.
                float codeX = (ClientSize.Width - (codeSize.Width + metaSize.Width)) / 2f;
                float codeY = 108f;
                using (SolidBrush brush = new SolidBrush(CodeCoral))
                    g.DrawString(codeText, _codeFont, brush, codeX, codeY, fmt);
                using (SolidBrush brush = new SolidBrush(MetaWarm))
                    g.DrawString(metaText, _metaFont, brush, codeX + codeSize.Width, codeY, fmt);
            }
        }

        /// <summary>GDI+ fallback when the sprite sheet fails to load: dull-red pointy-top
        /// hexagon with a light cream-red bold "!".</summary>
        private static void DrawFallbackHex(Graphics g, Rectangle rect)
        {
            // The radius is 46% of the width, so a 52px rect gives r ≈ 23.9, and the hexagon stays
            // slightly inside the badge area.
            float cx = rect.X + rect.Width / 2f;
            float cy = rect.Y + rect.Height / 2f;
            float r = rect.Width * 0.46f;
            PointF[] pts = new PointF[6];
            for (int i = 0; i < 6; i++)
            {
                // i = 0 gives -90°, the vertex straight above the centre. Each further vertex is
                // 60° clockwise in screen coordinates.
                double a = Math.PI / 180.0 * (60 * i - 90); // pointy-top vertices
                pts[i] = new PointF(cx + (float)(r * Math.Cos(a)), cy + (float)(r * Math.Sin(a)));
            }
            using (SolidBrush hexBrush = new SolidBrush(Color.FromArgb(148, 56, 54)))
                g.FillPolygon(hexBrush, pts);
            using (Font ex = Theme.Bold(18f))
            using (SolidBrush exBrush = new SolidBrush(Color.FromArgb(255, 224, 213)))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString("!", ex, exBrush, rect, center);
        }

        /// <summary>
        /// Places every child control at fixed coordinates inside the 560×312 client area, below
        /// the painted title and code row, which end near y 130.
        /// </summary>
        private void BuildContent()
        {
            // The sentence and hint are joined with a newline so they show as two centred lines in
            // one label.
            Label sentence = new Label
            {
                Text = _info.Sentence + "\n" + _info.Hint,
                Font = Theme.Regular(10.0f),
                ForeColor = BodyRose,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(24, 140, 512, 44)
            };

            Label support = new Label
            {
                Text = StartupFaultCardInfo.SupportPrompt,
                Font = Theme.Regular(9.0f),
                ForeColor = SupportWarm,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(24, 188, 512, 22)
            };

            Button copyBtn = NewActionButton("COPY DETAILS", new Rectangle(76, 224, 130, 34));
            // Clipboard errors are swallowed. The notice changes only when the copy succeeds.
            copyBtn.Click += (s, e) =>
            {
                try { Clipboard.SetText(_info.ClipboardSummary()); _copiedNotice.Text = "Copied error details to clipboard."; }
                catch { }
            };

            // Whether the log exists is checked once, when the dialog is built. A log created
            // later does not enable the button.
            bool logExists = !string.IsNullOrEmpty(_info.LogPath) && File.Exists(_info.LogPath);
            Button logBtn = NewActionButton("OPEN BRIDATEC.LOG", new Rectangle(216, 224, 146, 34));
            if (!logExists)
            {
                // Muted look and no click behaviour when the file does not exist.
                logBtn.ForeColor = Color.FromArgb(148, 134, 128);
                logBtn.BackColor = Color.FromArgb(28, 23, 22);
                logBtn.FlatAppearance.BorderColor = Color.FromArgb(72, 54, 50);
                logBtn.FlatAppearance.MouseOverBackColor = logBtn.BackColor;
                logBtn.FlatAppearance.MouseDownBackColor = logBtn.BackColor;
                logBtn.Cursor = Cursors.Default;
                logBtn.TabStop = false;
            }
            // The handler is attached in both cases. Without a log, a click only writes an
            // explanation into the notice line.
            logBtn.Click += (s, e) =>
            {
                if (!logExists)
                {
                    _copiedNotice.Text = "No BridaTec.log was created before the game exited.";
                    return;
                }
                // The path is quoted so paths with spaces reach Notepad as one argument. Launch
                // failures are ignored.
                try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + _info.LogPath + "\"") { UseShellExecute = true }); }
                catch { }
            };

            Button closeBtn = NewActionButton("CLOSE (ESC)", new Rectangle(372, 224, 112, 34));
            closeBtn.ForeColor = DismissLight;
            closeBtn.Click += (s, e) => Close();

            _copiedNotice.Font = Theme.Regular(8.5f);
            _copiedNotice.ForeColor = Theme.MutedText;
            _copiedNotice.BackColor = Color.Transparent;
            _copiedNotice.TextAlign = ContentAlignment.MiddleCenter;
            _copiedNotice.Bounds = new Rectangle(24, 270, 512, 22);
            // Before any button is used, the notice line shows the startup stage when one is
            // known.
            if (!string.IsNullOrEmpty(_info.Phase))
                _copiedNotice.Text = "Stage: " + _info.Phase;

            Controls.AddRange(new Control[] { sentence, support, copyBtn, logBtn, closeBtn, _copiedNotice });
        }

        /// <summary>
        /// Shared flat styling for the three action buttons. Callers override colours afterwards
        /// where needed, as for the log and close buttons.
        /// </summary>
        private static Button NewActionButton(string text, Rectangle bounds)
        {
            return new Button
            {
                Text = text,
                Bounds = bounds,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(42, 34, 32),
                ForeColor = Theme.Text,
                Font = Theme.Bold(8.5f),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = Color.FromArgb(130, 82, 74), BorderSize = 1 }
            };
        }
    }
}
