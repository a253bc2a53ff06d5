/*
 * Custom WinForms controls for a gold-themed launcher window: a panel, text input, button,
 * context-menu renderer, scrollbar, status readout, progress bar, status line and a floating logo
 * form. All except the renderer and logo form paint themselves with UserPaint and double
 * buffering, taking colours and fonts from Theme. GoldButton borrows GoldPanel's static CutCorners
 * path for its outline. GoldInput and LoginStatusLine hand text to BlurText to get a blurred image
 * that is drawn in place of the plain text. GoldScrollBar never keeps a scroll position of its
 * own; it reads and writes the RichTextBox's through window messages and repaints after each
 * change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BridaTec.Launcher
{
    /// <summary>Panel with cut corners, a 1.5px gold border and a faint hexagon
    /// pattern that fades out with distance from the top-right corner.</summary>
    internal sealed class GoldPanel : Panel
    {
        /// <summary>
        /// Length in pixels cut off the top-left and bottom-right corners of the panel outline.
        /// </summary>
        private const int Cut = 14;

        // Hexagon pattern centred on the top-right corner, fading to clear at PatternReach.
        private const float HexRadius = 13;
        /// <summary>
        /// Hexagons whose centre lies this far or farther from the corner get zero or negative
        /// strength and are skipped.
        /// </summary>
        private const float PatternReach = 230f;

        public GoldPanel()
        {
            // ResizeRedraw is needed because the hex pattern is anchored to the right edge, so
            // every resize moves it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Panel;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's colour first makes the cut-off corners outside the path
            // show the parent rather than the panel colour.
            g.Clear(Parent?.BackColor ?? Theme.Window);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is inset by one pixel and shrunk by three so the 1.5px border, drawn
            // centred on the path, stays inside the client area.
            using (GraphicsPath path = CutCorners(new Rectangle(1, 1, Width - 3, Height - 3), Cut))
            {
                using (SolidBrush fill = new SolidBrush(Theme.Panel))
                    g.FillPath(fill, path);
                // Hexagons are clipped to the outline; the clip is restored before the border is
                // drawn, otherwise the half of the pen lying outside the path would be cut away.
                Region saved = g.Clip;
                g.SetClip(path);
                DrawHexPattern(g);
                g.Clip = saved;
                // The saved region is disposed once it has been assigned back to the Graphics.
                saved.Dispose();
                using (Pen border = new Pen(Theme.Gold, 1.5f))
                    g.DrawPath(border, path);
            }
        }

        private void DrawHexPattern(Graphics g)
        {
            // Pattern origin is the panel's top-right corner in client coordinates.
            PointF corner = new PointF(Width, 0);
            // Flat-topped hexagon packing: columns 1.5R apart, rows R·√3 apart, odd columns
            // shifted down half a row. With R = 13 that is 19.5 by about 22.5, and the loops run
            // 13 columns (i = 0..12) by 11 rows (j = 0..10).
            float dx = (float)(HexRadius * 1.5);
            float dy = (float)(HexRadius * Math.Sqrt(3));
            for (int i = 0; i * dx < PatternReach + HexRadius; i++)
                for (int j = 0; j * dy < PatternReach + HexRadius; j++)
                {
                    PointF c = new PointF(corner.X - i * dx,
                                          corner.Y + j * dy + (i % 2) * (dy / 2));
                    // Distance of the hexagon centre from the corner. Example: i = 2, j = 0 gives
                    // a centre 39px left of the corner, strength 1 − 39/230 ≈ 0.83 and pen alpha
                    // (int)(120·0.83) = 99.
                    double r = Math.Sqrt(Math.Pow(corner.X - c.X, 2) + Math.Pow(c.Y - corner.Y, 2));
                    double strength = 1 - r / PatternReach; // linear fade away from the corner
                    if (strength <= 0)
                        continue;
                    // Drawn at radius 11.5 rather than 13, so neighbouring outlines leave a gap
                    // instead of sharing edges.
                    using (Pen hex = new Pen(Color.FromArgb((int)(120 * strength), Theme.Gold), 1))
                        g.DrawPolygon(hex, Hexagon(c, HexRadius - 1.5f));
                }
        }

        /// <summary>
        /// Six vertices at 60° steps starting at angle 0, straight right of the centre, which gives
        /// a flat top and bottom; since screen y grows downward the points run clockwise.
        /// </summary>
        private static PointF[] Hexagon(PointF center, float radius)
        {
            PointF[] points = new PointF[6];
            for (int i = 0; i < 6; i++)
            {
                double angle = Math.PI / 3 * i;
                points[i] = new PointF(center.X + radius * (float)Math.Cos(angle),
                                       center.Y + radius * (float)Math.Sin(angle));
            }
            return points;
        }

        /// <summary>Rectangle with the top-left and bottom-right corners cut off by `cut` pixels.</summary>
        public static GraphicsPath CutCorners(Rectangle r, int cut)
        {
            // The top-left and bottom-right corners become diagonal edges `cut` pixels long. The
            // caller owns the returned path and disposes it.
            GraphicsPath path = new GraphicsPath();
            path.AddPolygon(new[]
            {
                new Point(r.Left + cut, r.Top),
                new Point(r.Right, r.Top),
                new Point(r.Right, r.Bottom - cut),
                new Point(r.Right - cut, r.Bottom),
                new Point(r.Left, r.Bottom),
                new Point(r.Left, r.Top + cut),
            });
            return path;
        }
    }

    /// <summary>
    /// Single-line input with a gold frame (brighter while focused), optionally
    /// covered by a blurred rendering of its text while idle.
    /// </summary>
    internal sealed class GoldInput : Control
    {
        /// <summary>
        /// Horizontal gap between the frame and the text box on each side.
        /// </summary>
        private const int InnerMargin = 7;

        /// <summary>
        /// Exposed so callers can read the text and attach handlers; its colours match the control
        /// so it blends into the frame.
        /// </summary>
        public TextBox Box { get; } = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Input,
            ForeColor = Theme.Text,
            Font = Theme.Regular(11f),
        };

        /// <summary>Shows the blurred text over the text box while idle.</summary>
        private readonly PictureBox _cover = new PictureBox
        {
            BackColor = Theme.Input,
            Visible = false,
        };

        /// <summary>
        /// `secret` switches the text box to the system password character.
        /// </summary>
        public GoldInput(bool secret)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Input;
            Box.UseSystemPasswordChar = secret;
            // Focus changes repaint the frame, because OnPaint picks its colour from Box.Focused,
            // and re-evaluate the cover.
            Box.GotFocus += (s, e) => { Invalidate(); UpdateCover(); };
            Box.LostFocus += (s, e) => { Invalidate(); UpdateCover(); };
            Box.TextChanged += (s, e) => UpdateCover();
            // The box is added before the cover, and the cover is brought to the front, so a
            // visible cover lies over the box.
            Controls.Add(Box);
            // Restore tracks whichever of the three controls the pointer is over; they
            // cover each other, which hover events alone would misread as a leave.
            foreach (Control c in new Control[] { this, Box, _cover })
            {
                // Entering hides the cover at once; leaving is deferred so that PointerInside,
                // measured against the whole client area, decides once the enter/leave events of
                // the overlapping controls have all been handled.
                c.MouseEnter += (s, e) => UpdateCover();
                c.MouseLeave += (s, e) => BeginUpdateCover();
            }
            // Clicking the cover focuses the box, whose GotFocus handler then hides the cover.
            _cover.Click += (s, e) => Box.Focus();
            Controls.Add(_cover);
            _cover.BringToFront();
        }

        /// <summary>
        /// Backing field; the setter re-evaluates the cover straight away.
        /// </summary>
        private bool _blurWhenIdle;

        /// <summary>
        /// The text is blurred while idle (no focus, pointer elsewhere) and restored
        /// on hover or focus.
        /// </summary>
        public bool BlurWhenIdle
        {
            get { return _blurWhenIdle; }
            set { _blurWhenIdle = value; UpdateCover(); }
        }

        /// <summary>Pointer anywhere over the control, including its text box and cover.</summary>
        private bool PointerInside =>
            IsHandleCreated && ClientRectangle.Contains(PointToClient(Cursor.Position));

        /// <summary>Re-checks the cover once the pending mouse events have been handled.</summary>
        private void BeginUpdateCover()
        {
            // BeginInvoke needs a window handle; before one exists the re-check is skipped.
            if (IsHandleCreated)
                BeginInvoke(new Action(UpdateCover));
        }

        private void UpdateCover()
        {
            // The cover shows only when blurring is enabled, the text is non-empty, the box is
            // unfocused and the pointer is outside. If any of these fails it is hidden, and its
            // last image is kept until the next render.
            bool blur = _blurWhenIdle && Box.Text.Length > 0 && !Box.Focused && !PointerInside;
            if (blur)
            {
                // The old image is disposed only after the new one has been assigned, so the
                // PictureBox never holds a disposed image.
                Image old = _cover.Image;
                _cover.Image = BlurText.Render(Box.Text, Box.Font, Theme.Text, Box.Size, 0f);
                old?.Dispose();
            }
            _cover.Visible = blur;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The box keeps its own height (set by its font) and is centred vertically; for
            // example Height 30 and box height 17 give a top of 6. The cover copies those bounds
            // so the blurred text lies exactly over the real text.
            Box.SetBounds(InnerMargin, (Height - Box.Height) / 2, Width - 2 * InnerMargin, Box.Height);
            _cover.Bounds = Box.Bounds;
        }

        /// <summary>
        /// Clicks on the margin around the text box also move focus into it.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            Box.Focus();
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Focused frames use Heading at full alpha, idle ones Gold at alpha 170; Width−1 and
            // Height−1 keep the right and bottom edges inside the client area.
            e.Graphics.Clear(Theme.Input);
            Color accent = Box.Focused ? Theme.Heading : Theme.Gold;
            using (Pen border = new Pen(Color.FromArgb(Box.Focused ? 255 : 170, accent)))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Gold-framed button with cut corners (or round), with a lighter fill on hover
    /// and a shadowed caption.
    /// </summary>
    internal sealed class GoldButton : Button
    {
        /// <summary>
        /// Set by mouse enter and leave, and read by the fill colour properties.
        /// </summary>
        private bool _hover;

        /// <summary>Elliptical frame for circular buttons.</summary>
        public bool Round { get; set; }

        public GoldButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // TabStop is false, so the Tab key never moves focus onto these buttons.
            Cursor = Cursors.Hand;
            ForeColor = Theme.Text;
            TabStop = false;
        }

        /// <summary>
        /// Every hover or enabled change repaints, because the frame, fill and caption colours all
        /// depend on these states.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing with the parent's colour makes the corners outside the cut shape or ellipse
            // match the surroundings.
            g.Clear(Parent?.BackColor ?? Theme.Window);
            Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
            // A gradient frame with a gradient-filled centre inset by three pixels.
            Rectangle inner = Rectangle.Inflate(r, -3, -3);
            // Shape returns a new path on each call, so both are disposed here. The inner fill
            // covers all of the outer gradient except a three-pixel band, which forms the frame.
            using (GraphicsPath outer = Shape(r))
            using (GraphicsPath innerShape = Shape(inner))
            {
                using (LinearGradientBrush ring = new LinearGradientBrush(
                           r, FrameTop, FrameBottom, LinearGradientMode.Vertical))
                    g.FillPath(ring, outer);
                using (LinearGradientBrush fill = new LinearGradientBrush(
                           inner, FillTop, FillBottom, LinearGradientMode.Vertical))
                    g.FillPath(fill, innerShape);
            }
            // Disabled buttons show their caption in the muted colour regardless of ForeColor.
            Color textColor = Enabled ? ForeColor : Theme.MutedText;
            // A dark shadow one pixel right and two down, under the caption.
            Rectangle captionBounds = new Rectangle(
                ClientRectangle.X + 1, ClientRectangle.Y + 2, Width, Height);
            // The shadow is drawn first so the caption drawn next lies on top of it.
            TextRenderer.DrawText(g, Text, Font, captionBounds,
                Color.FromArgb(10, 6, 2), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Text, Font, ClientRectangle,
                textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Enabled frames run from Heading down to GoldDark; disabled ones fall back to the darker
        /// Theme colours. Hovering lightens the fill, for example its top goes from (66, 46, 20) to
        /// (92, 64, 28).
        /// </summary>
        private Color FrameTop => Enabled ? Theme.Heading : Theme.GoldDark;
        private Color FrameBottom => Enabled ? Theme.GoldDark : Theme.Track;
        private Color FillTop => Enabled ? (_hover ? Color.FromArgb(92, 64, 28) : Color.FromArgb(66, 46, 20)) : Theme.Track;
        private Color FillBottom => Enabled ? (_hover ? Color.FromArgb(46, 30, 12) : Theme.Bronze) : Theme.Panel;

        private GraphicsPath Shape(Rectangle r)
        {
            // Round buttons use an ellipse inscribed in the rectangle; all others use the
            // cut-corner polygon.
            if (Round)
            {
                var e = new GraphicsPath();
                e.AddEllipse(r);
                return e;
            }
            return GoldPanel.CutCorners(r, Cut);
        }

        /// <summary>
        /// The button's corner cut, smaller than the panel's 14.
        /// </summary>
        private const int Cut = 10;
    }

    /// <summary>Context menu in the gold theme: panel-coloured ground, gold borders,
    /// hovered entries in the heading colour and a check mark on a bronze box.</summary>
    internal sealed class GoldMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// The colour table supplies backgrounds, borders and selection colours; RoundedEdges false
        /// keeps the menu border square.
        /// </summary>
        public GoldMenuRenderer() : base(new GoldColors()) { RoundedEdges = false; }

        /// <summary>
        /// Each menu built here gets its own renderer instance and a 9.5pt theme font.
        /// </summary>
        public static ContextMenuStrip NewMenu() =>
            new ContextMenuStrip { Renderer = new GoldMenuRenderer(), Font = Theme.Regular(9.5f) };

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Text colour comes from item state only: disabled is muted, selected (hovered) uses
            // Heading, otherwise Text, so item ForeColor is not used.
            Color text = !e.Item.Enabled ? Theme.MutedText
                : e.Item.Selected ? Theme.Heading : Theme.Text;
            TextRenderer.DrawText(
                e.Graphics, e.Text, e.TextFont, e.TextRectangle, text, e.TextFormat);
        }

        /// <summary>
        /// The selection colour in the colour table below; it matches GoldButton's unhovered fill
        /// top.
        /// </summary>
        private static readonly Color Hover = Color.FromArgb(66, 46, 20);

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // The check box is grown two pixels on each side of the image rectangle, and the glyph
            // is drawn from the Segoe MDL2 Assets font, created and disposed on every call.
            Rectangle box = Rectangle.Inflate(e.ImageRectangle, 2, 2);
            using (SolidBrush fill = new SolidBrush(Theme.Bronze))
                e.Graphics.FillRectangle(fill, box);
            using (Font mdl2 = new Font("Segoe MDL2 Assets", 9f))
                TextRenderer.DrawText(e.Graphics, "\uE73E", mdl2, box, Theme.Heading,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Nested so it can read the outer class's private Hover colour.
        /// </summary>
        private sealed class GoldColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => Theme.Panel;
            public override Color ImageMarginGradientBegin => Theme.Panel;
            public override Color ImageMarginGradientMiddle => Theme.Panel;
            public override Color ImageMarginGradientEnd => Theme.Panel;
            public override Color MenuBorder => Theme.GoldDark;
            public override Color MenuItemBorder => Theme.GoldDark;
            public override Color MenuItemSelected => Hover;
            public override Color MenuItemSelectedGradientBegin => Hover;
            public override Color MenuItemSelectedGradientEnd => Hover;
            public override Color SeparatorDark => Theme.GoldDark;
            public override Color SeparatorLight => Theme.Panel;
            public override Color CheckBackground => Theme.Bronze;
            public override Color CheckSelectedBackground => Theme.Bronze;
            public override Color CheckPressedBackground => Theme.Bronze;
        }
    }

    /// <summary>Custom-drawn vertical scrollbar for a RichTextBox, painted from a sprite
    /// sheet: arrows and track as tiles, the thumb in three bands (end caps unstretched,
    /// only the middle stretches). The thumb is read from and written to the
    /// RichTextBox's scroll position (EM_GETSCROLLPOS/EM_SETSCROLLPOS).
    /// </summary>
    internal sealed class GoldScrollBar : Control
    {
        /// <summary>The sprite sheet as pixel rectangles.</summary>
        private static readonly Rectangle TrackSprite = new Rectangle(0, 0, 34, 96);
        /// <summary>
        /// The sheet holds five cells in one row, each 34 wide: the track is 96 tall and the arrow
        /// and thumb cells 44.
        /// </summary>
        private static readonly Rectangle ArrowSprite = new Rectangle(34, 0, 34, 44);
        private static readonly Rectangle ArrowHotSprite = new Rectangle(68, 0, 34, 44);
        private static readonly Rectangle ThumbSprite = new Rectangle(102, 0, 34, 44);
        private static readonly Rectangle ThumbHotSprite = new Rectangle(136, 0, 34, 44);
        /// <summary>
        /// Arrow and thumb cell size, used to scale the arrow height to the control's width.
        /// </summary>
        private const int SpriteWidth = 34;
        private const int SpriteHeight = 44;
        /// <summary>Height of each end band of the thumb sprite; on a short thumb the
        /// bands shrink to half its height each.</summary>
        private const int ThumbCap = 12;

        /// <summary>
        /// Pixels scrolled per arrow step and per wheel notch.
        /// </summary>
        private const int ArrowStep = 40;
        /// <summary>
        /// Minimum thumb length; it also sizes the thumb sprite's middle band as 44 − 24 = 20,
        /// which is what is left between two 12px caps.
        /// </summary>
        private const int MinThumbHeight = 24;

        /// <summary>
        /// The scrollbar neither owns nor disposes the target or the sprite image.
        /// </summary>
        private readonly RichTextBox _target;
        private readonly Image _sprites;
        /// <summary>
        /// _hot is the part under the pointer, _pressed the part held since mouse down, and
        /// _dragOffset the distance from the thumb top to the grab point.
        /// </summary>
        private Part _hot = Part.None;
        private Part _pressed = Part.None;
        private int _dragOffset;

        /// <summary>
        /// Repeats the pressed arrow or page action while the button is held.
        /// </summary>
        private readonly Timer _repeat = new Timer();

        public GoldScrollBar(RichTextBox target, Image sprites)
        {
            _target = target;
            _sprites = sprites;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // Any change to the target's text, scroll position or size re-syncs visibility and the
            // thumb.
            _target.VScroll += (s, e) => Sync();
            _target.TextChanged += (s, e) => Sync();
            _target.Resize += (s, e) => Sync();
            _target.MouseWheel += (s, e) => Invalidate();
            _repeat.Tick += (s, e) => RepeatPressedAction();
        }

        /// <summary>
        /// The bar hides itself whenever the content fits in the viewport.
        /// </summary>
        public void Sync() { Visible = MaxScroll > 0; Invalidate(); }

        /// <summary>
        /// Arrows keep the sprite's aspect ratio; for example Width 17 gives 17·44/34 = 22px.
        /// </summary>
        private int ArrowHeight => Width * SpriteHeight / SpriteWidth;
        private int TrackTop => ArrowHeight;
        private int TrackLength => Height - 2 * ArrowHeight;

        private int Viewport => _target.ClientSize.Height;
        /// <summary>
        /// The last character's Y is relative to the visible area, so adding the scroll offset
        /// gives its document position, and one font height adds its line. Empty text uses index 0.
        /// </summary>
        private int ContentHeight =>
            _target.GetPositionFromCharIndex(Math.Max(0, _target.TextLength - 1)).Y + ScrollY + _target.Font.Height;
        private int MaxScroll => Math.Max(0, ContentHeight - Viewport);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint { public int X, Y; }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref NativePoint lParam);
        /// <summary>
        /// The Win32 rich edit message numbers for EM_GETSCROLLPOS and EM_SETSCROLLPOS; both pass a
        /// POINT through lParam.
        /// </summary>
        private const int EmGetScrollPos = 1245, EmSetScrollPos = 1246;

        /// <summary>
        /// Reading goes to the control each time; writing clamps to 0..MaxScroll, sends the
        /// position and repaints the thumb.
        /// </summary>
        private int ScrollY
        {
            get
            {
                var p = new NativePoint();
                SendMessage(_target.Handle, EmGetScrollPos, IntPtr.Zero, ref p);
                return p.Y;
            }
            set
            {
                var p = new NativePoint { X = 0, Y = Math.Max(0, Math.Min(MaxScroll, value)) };
                SendMessage(_target.Handle, EmSetScrollPos, IntPtr.Zero, ref p);
                Invalidate();
            }
        }

        /// <summary>
        /// Thumb length is proportional to Viewport/content, at least 24 and at most the track.
        /// Example: track 200, viewport 300, content 1200 gives 50; with MaxScroll 900 and ScrollY
        /// 450 the top is TrackTop + 150·450/900 = TrackTop + 75.
        /// </summary>
        private Rectangle ThumbBounds()
        {
            // Max(1) keeps the division safe when the content height is zero or negative.
            int content = Math.Max(1, ContentHeight);
            int length = Math.Max(MinThumbHeight, TrackLength * Viewport / content);
            length = Math.Min(length, TrackLength);
            int max = MaxScroll;
            int top = TrackTop + (max == 0 ? 0 : (TrackLength - length) * ScrollY / max);
            return new Rectangle(0, top, Width, length);
        }

        private enum Part { None, UpArrow, DownArrow, TrackAbove, TrackBelow, Thumb }

        /// <summary>
        /// The arrow bands are tested first; the rest of the track is split around the current
        /// thumb, so a point is never classed as None.
        /// </summary>
        private Part HitTest(Point p)
        {
            if (p.Y < TrackTop) return Part.UpArrow;
            if (p.Y >= Height - ArrowHeight) return Part.DownArrow;
            Rectangle thumb = ThumbBounds();
            if (p.Y < thumb.Top) return Part.TrackAbove;
            if (p.Y >= thumb.Bottom) return Part.TrackBelow;
            return Part.Thumb;
        }

        /// <summary>
        /// A thumb press only records the grab offset. Any other part acts once immediately;
        /// RepeatPressedAction sets the interval to 60, but it is then raised to 350, so the first
        /// repeat waits 350ms and later ones come every 60ms.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _pressed = HitTest(e.Location);
            if (_pressed == Part.Thumb)
                _dragOffset = e.Y - ThumbBounds().Top;
            else
            {
                RepeatPressedAction();
                _repeat.Interval = 350;
                _repeat.Start();
            }
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Dragging maps the thumb top back to a scroll offset: with range 150 and MaxScroll
            // 900, a thumb top 75px below TrackTop gives 450. Positions past either end are
            // clamped by the ScrollY setter, and when the thumb fills the track (range 0) nothing
            // scrolls.
            if (_pressed == Part.Thumb)
            {
                Rectangle thumb = ThumbBounds();
                int range = TrackLength - thumb.Height;
                if (range > 0)
                    ScrollY = (e.Y - _dragOffset - TrackTop) * MaxScroll / range;
                return;
            }
            // Hover tracking runs only when not dragging, and repaints only when the part under
            // the pointer changes.
            Part now = HitTest(e.Location);
            if (now != _hot)
            {
                _hot = now;
                Invalidate();
            }
        }

        /// <summary>
        /// Releasing any button ends both the repeat and the drag.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            _repeat.Stop();
            _pressed = Part.None;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hot = Part.None;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Positive delta means scrolling up. One notch (a delta of MouseWheelScrollDelta)
            // moves ArrowStep pixels.
            ScrollY -= e.Delta * ArrowStep / SystemInformation.MouseWheelScrollDelta;
        }

        private void RepeatPressedAction()
        {
            _repeat.Interval = 60;
            switch (_pressed)
            {
                case Part.UpArrow: ScrollY -= ArrowStep; break;
                case Part.DownArrow: ScrollY += ArrowStep; break;
                // Paging repeats only while the pointer is still over the same side of the thumb,
                // so it stops once the thumb has moved under the pointer. Each page is one
                // viewport height.
                case Part.TrackAbove when HitTest(PointToClient(MousePosition)) == Part.TrackAbove: ScrollY -= Viewport; break;
                case Part.TrackBelow when HitTest(PointToClient(MousePosition)) == Part.TrackBelow: ScrollY += Viewport; break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent?.BackColor ?? Theme.Panel);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Half-pixel offset keeps the bicubic sampling aligned with the sprite cells.
            g.PixelOffsetMode = PixelOffsetMode.Half;
            using (ImageAttributes edges = new ImageAttributes())
            {
                // Mirrored wrapping makes samples beyond a source cell's edge reflect that cell
                // instead of picking up neighbouring sprites.
                edges.SetWrapMode(WrapMode.TileFlipXY);
                Draw(g, edges, TrackSprite, new Rectangle(0, TrackTop, Width, TrackLength));
                int arrow = ArrowHeight;
                Draw(g, edges, IsLit(Part.UpArrow) ? ArrowHotSprite : ArrowSprite, new Rectangle(0, 0, Width, arrow));
                Rectangle down = new Rectangle(0, Height - arrow, Width, arrow);
                // The down arrow reuses the up-arrow sprite flipped vertically: the destination
                // starts at the bottom with a negative height.
                Draw(g, edges, IsLit(Part.DownArrow) ? ArrowHotSprite : ArrowSprite, new Rectangle(down.X, down.Bottom, down.Width, -down.Height));
                DrawThumb(g, edges, IsLit(Part.Thumb) ? ThumbHotSprite : ThumbSprite, ThumbBounds());
            }
        }

        /// <summary>
        /// A pressed part stays lit even when the pointer leaves it, and no hover highlight appears
        /// while anything is pressed.
        /// </summary>
        private bool IsLit(Part part) => _pressed == part || (_pressed == Part.None && _hot == part);

        private void DrawThumb(Graphics g, ImageAttributes edges, Rectangle sprite, Rectangle bounds)
        {
            // The caps scale with width the same way the arrows do (Width 17 gives 6px) but are
            // limited to half the thumb, so a 10px thumb gets 5px caps and a zero-height middle,
            // which Draw skips.
            int cap = Math.Min(bounds.Height / 2, ThumbCap * Width / SpriteWidth);
            Rectangle top = new Rectangle(sprite.X, sprite.Y, sprite.Width, ThumbCap);
            Rectangle middle = new Rectangle(sprite.X, sprite.Y + ThumbCap, sprite.Width, sprite.Height - MinThumbHeight);
            Rectangle bottom = new Rectangle(sprite.X, sprite.Bottom - ThumbCap, sprite.Width, ThumbCap);
            Draw(g, edges, top, new Rectangle(bounds.X, bounds.Y, bounds.Width, cap));
            Draw(g, edges, middle, new Rectangle(bounds.X, bounds.Y + cap, bounds.Width, bounds.Height - 2 * cap));
            Draw(g, edges, bottom, new Rectangle(bounds.X, bounds.Bottom - cap, bounds.Width, cap));
        }

        /// <summary>
        /// DrawImage maps the source onto the parallelogram given by the top-left, top-right and
        /// bottom-left points, so a negative height flips the image; destinations with zero width
        /// or height are skipped.
        /// </summary>
        private void Draw(Graphics g, ImageAttributes edges, Rectangle source, Rectangle destination)
        {
            if (destination.Width == 0 || destination.Height == 0) return;
            Point[] corners =
            {
                new Point(destination.Left, destination.Top),
                new Point(destination.Right, destination.Top),
                new Point(destination.Left, destination.Bottom),
            };
            g.DrawImage(_sprites, corners, source, GraphicsUnit.Pixel, edges);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the timer is disposed here; the target and sprite image belong to the caller.
            if (disposing) _repeat.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Title-bar readout of the game server: a coloured dot and one word or two.</summary>
    internal sealed class ServerStatusView : Control
    {
        /// <summary>
        /// This initial value is never painted, because _shown stays false until Show is called.
        /// </summary>
        private ServerStatus _status = ServerStatus.Unreachable;
        private bool _shown;

        public ServerStatusView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Window;
            Font = Theme.Regular(9f);
        }

        /// <summary>
        /// Stores the latest status and repaints; it can be called any number of times.
        /// </summary>
        public void Show(ServerStatus status)
        {
            _status = status;
            _shown = true;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // Nothing is claimed before the first answer arrives.
            if (!_shown) return;
            Color color;
            string text;
            // Reachability is checked first, so an unreachable update server hides any server
            // state; states other than Up and Down fall through to "unknown".
            if (!_status.Reachable) { color = Theme.Error; text = "Update server unreachable"; }
            else if (_status.State == ServerState.Up) { color = Theme.Success; text = "Server online"; }
            else if (_status.State == ServerState.Down) { color = Theme.Error; text = "Server offline"; }
            else { color = Theme.MutedText; text = "Server status unknown"; }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // An 8px dot, centred vertically at x = 2; the text starts at x = 16 and is cut with
            // an ellipsis if it runs too long.
            using (SolidBrush dot = new SolidBrush(color))
                g.FillEllipse(dot, 2, (Height - 8) / 2, 8, 8);
            TextRenderer.DrawText(g, text, Font, new Rectangle(16, 0, Width - 16, Height), color,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Flat progress bar on the track colour, filled with a dark-to-light gradient, with a
    /// caption on the left and a short readout (percent, speed) on the right.
    /// </summary>
    internal sealed class ProgressStrip : Control
    {
        /// <summary>
        /// Ends of the horizontal fill gradient, fixed at construction.
        /// </summary>
        private readonly Color _dark;
        private readonly Color _light;
        private double _fraction;
        private string _rightText = "";

        public ProgressStrip(Color dark, Color light)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            _dark = dark;
            _light = light;
            BackColor = Theme.Track;
            ForeColor = Theme.Text;
            Font = Theme.Regular(9f);
        }

        /// <summary>The fraction is clamped to 0..1.</summary>
        public void SetProgress(double fraction, string text, string rightText)
        {
            // Null captions become empty strings.
            _fraction = Math.Max(0, Math.Min(1, fraction));
            Text = text ?? "";
            _rightText = rightText ?? "";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Track);
            // Fill width is a share of the inner width: Width 302 at 0.25 gives 75px. The gradient
            // brush spans the full inner width, so a partial bar shows only its dark end.
            int filled = (int)Math.Round((Width - 2) * _fraction);
            if (filled > 0)
            {
                Rectangle bar = new Rectangle(1, 1, filled, Height - 2);
                using (LinearGradientBrush fill = new LinearGradientBrush(
                           new Rectangle(1, 1, Width - 2, Height - 2), _dark, _light, LinearGradientMode.Horizontal))
                    g.FillRectangle(fill, bar);
            }
            using (Pen border = new Pen(Theme.GoldDark))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            // The readout keeps its room; a long caption is cut short instead.
            int right = _rightText.Length == 0 ? 0 : TextRenderer.MeasureText(_rightText, Font).Width + 8;
            // The caption gets an 8px margin on each side, minus the readout's measured width plus
            // 8.
            DrawShadowed(g, Text, new Rectangle(8, 0, Width - 16 - right, Height), ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // The readout box ends 8px from the right edge and right-aligns its text.
            DrawShadowed(g, _rightText, new Rectangle(Width - 8 - right, 0, right, Height), ForeColor,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        /// <summary>A dark shadow one pixel right and down keeps the text legible over the light
        /// end of the fill.</summary>
        private void DrawShadowed(Graphics g, string text, Rectangle bounds, Color color, TextFormatFlags flags)
        {
            // `bounds` is a value copy, so offsetting it and moving it back never touches the
            // caller's rectangle.
            bounds.Offset(1, 1);
            TextRenderer.DrawText(g, text, Font, bounds, Color.FromArgb(10, 6, 2), flags);
            bounds.Offset(-1, -1);
            TextRenderer.DrawText(g, text, Font, bounds, color, flags);
        }
    }

    /// <summary>
    /// One status line under the login button. A secret part (the account name) can be
    /// drawn blurred between a plain prefix and suffix, so a stream or screenshot does not
    /// give it away.
    /// </summary>
    internal sealed class LoginStatusLine : Control
    {
        /// <summary>
        /// The plain text drawn before and after the blurred part.
        /// </summary>
        private string _prefix = "";
        private string _suffix = "";
        /// <summary>
        /// The blurred image is owned here: it is disposed when replaced and when the control is
        /// disposed.
        /// </summary>
        private Bitmap _secret;
        private int _secretWidth;
        private Color _color = Theme.MutedText;

        public LoginStatusLine()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor, true);
            // Transparent back colour with SupportsTransparentBackColor; OnPaint does not clear,
            // so the parent shows through.
            BackColor = Color.Transparent;
        }

        public void ShowMessage(string text, Color color)
        {
            // A message without a secret part: everything is drawn as the prefix.
            Display(text, null, "", color);
        }

        public void ShowWithSecret(string prefix, string secret, string suffix, Color color)
        {
            Display(prefix, secret, suffix, color);
        }

        private void Display(string prefix, string secret, string suffix, Color color)
        {
            _prefix = prefix ?? "";
            _suffix = suffix ?? "";
            _color = color;
            // The blurred image is rendered once here, not on every paint.
            _secret?.Dispose();
            _secret = null;
            _secretWidth = 0;
            if (!string.IsNullOrEmpty(secret))
            {
                // The image is sized to the measured text width and the control's current height,
                // using the current Font and colour.
                _secretWidth = BlurText.Measure(secret, Font);
                _secret = BlurText.Render(secret, Font, color, new Size(_secretWidth, Height));
            }
            // Text holds the joined plain string; painting uses only the separate fields.
            Text = _prefix + (secret ?? "") + _suffix;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (SolidBrush brush = new SolidBrush(_color))
            {
                // Same layout and centring as BlurText, so the three parts share a baseline.
                float x = 0;
                // Measuring the prefix plus "Ag" gives a full line height with ascender and
                // descender even when the prefix is empty, and that height is centred in the
                // control.
                float top = (Height - g.MeasureString(_prefix + "Ag", Font, PointF.Empty, BlurText.Layout).Height) / 2f;
                g.DrawString(_prefix, Font, brush, x, top, BlurText.Layout);
                // The prefix advance is measured with the same StringFormat, so the image and
                // suffix start where the prefix ends.
                x += g.MeasureString(_prefix, Font, PointF.Empty, BlurText.Layout).Width;
                if (_secret != null)
                {
                    // The image is drawn from y = 0 at full height, since its own vertical
                    // centring was done when it was rendered.
                    g.DrawImage(_secret, x, 0, _secret.Width, _secret.Height);
                    x += _secretWidth;
                }
                g.DrawString(_suffix, Font, brush, x, top, BlurText.Layout);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _secret?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The round logo that overlaps the window's top-right corner. It reaches past the
    /// borderless window, so it is a borderless form of its own, owned by the launcher.
    /// </summary>
    internal sealed class LogoOverlay : Form
    {
        /// <summary>
        /// The logo is zoomed to fit the form, and the form's colour is keyed out by the
        /// TransparencyKey below.
        /// </summary>
        public LogoOverlay(Bitmap logo, Size size)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = size;
            BackgroundImage = logo;
            BackgroundImageLayout = ImageLayout.Zoom;
            // The window colour is keyed out, so only the logo itself shows.
            BackColor = Theme.Window;
            TransparencyKey = Theme.Window;
        }

        /// <summary>
        /// Only repositions the overlay; keeping it in line with the launcher is up to the caller.
        /// </summary>
        public void MoveTo(Point location)
        {
            Location = location;
        }
    }
}
