/*
 * Draws a string into a premultiplied-alpha bitmap of the requested size, vertically centred, and
 * then blurs it through two Soften passes. Each pass draws the image down by Shrink in each
 * dimension with bilinear filtering and back to full size with bicubic filtering. Render and
 * Measure share the Layout format, so a width from Measure matches the drawn text. Intermediate
 * bitmaps are disposed as each pass finishes, and the caller owns the returned bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace BridaTec.Launcher
{
    // Renders text with a soft blur: each pass shrinks the image to 1/Shrink
    // and scales it back up bicubically.
    internal static class BlurText
    {
        /// <summary>
        /// Each dimension is integer-divided by this, so a 200x40 image is blurred through a 50x10
        /// copy.
        /// </summary>
        private const int Shrink = 4;
        private const int Passes = 2;

        // Typographic format that measures trailing spaces and never wraps.
        public static readonly StringFormat Layout = NewLayout();

        public static Bitmap Render(string text, Font font, Color color, Size size, float left = 0f)
        {
            // Zero or negative sizes are clamped to one pixel because a Bitmap cannot be created
            // with a zero dimension.
            var small = new Bitmap(Math.Max(1, size.Width),
                                   Math.Max(1, size.Height), PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(small))
            using (var brush = new SolidBrush(color))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // Vertically centre the glyphs via MeasureString, not bitmap metrics.
                float measured = g.MeasureString(text, font, PointF.Empty, Layout).Height;
                // The y offset is half the spare height: a 40-pixel bitmap with text measuring 18
                // draws at y = 11, and taller text gets a negative offset that clips top and
                // bottom evenly.
                g.DrawString(text, font, brush, left, (size.Height - measured) / 2f, Layout);
            }

            Bitmap current = small;
            for (int i = 0; i < Passes; i++)
            {
                Bitmap next = Soften(current);
                // The previous bitmap, including the sharp first render, is released once its
                // softened copy exists, so only the final result outlives the loop.
                current.Dispose();
                current = next;
            }
            return current;
        }

        // Measures the rendered string width.
        public static int Measure(string text, Font font)
        {
            using (var probe = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(probe))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                var measured = g.MeasureString(text, font, PointF.Empty, Layout);
                // Rounded up, so a measured 57.2 becomes 58 and a box sized from it is not
                // narrower than the text.
                return (int)Math.Ceiling(measured.Width);
            }
        }

        private static StringFormat NewLayout()
        {
            // The typographic base drops the padding the default format adds around measured text,
            // and the added flags count trailing spaces and keep the text on one line.
            StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            return format;
        }

        private static Bitmap Soften(Bitmap source)
        {
            var small = new Bitmap(Math.Max(1, source.Width / Shrink),
                                   Math.Max(1, source.Height / Shrink), PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(small))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                // Half-pixel offset samples pixel centres, so the scaled copy is not shifted by
                // half a pixel.
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(source, new Rectangle(Point.Empty, small.Size));
            }

            // The upscale targets the source size, so every pass returns a bitmap the same size as
            // Render's canvas.
            var full = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(full))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(small, new Rectangle(Point.Empty, full.Size));
            }

            small.Dispose();
            return full;
        }
    }
}
