/*
 * Fixed colour palette (dark backgrounds, light and muted text, gold, amber and cyan accents, plus
 * error and success colours) and Segoe UI font factories for the launcher's drawing code.
 */
using System.Drawing;

namespace BridaTec.Launcher
{
    internal static class Theme
    {
        public static readonly Color Window = Color.FromArgb(14, 12, 11);
        public static readonly Color Panel = Color.FromArgb(22, 18, 14);
        public static readonly Color Input = Color.FromArgb(12, 10, 8);
        public static readonly Color Text = Color.FromArgb(242, 238, 230);
        public static readonly Color MutedText = Color.FromArgb(168, 156, 136);
        public static readonly Color Heading = Color.FromArgb(255, 232, 133);
        public static readonly Color Gold = Color.FromArgb(212, 175, 55);
        public static readonly Color GoldDark = Color.FromArgb(110, 84, 30);
        public static readonly Color Amber = Color.FromArgb(255, 140, 0);
        public static readonly Color Bronze = Color.FromArgb(42, 27, 14);
        public static readonly Color Cyan = Color.FromArgb(63, 216, 230);
        public static readonly Color CyanDark = Color.FromArgb(20, 120, 140);
        public static readonly Color Track = Color.FromArgb(40, 33, 24);
        public static readonly Color Error = Color.FromArgb(255, 107, 74);
        public static readonly Color Success = Color.FromArgb(120, 210, 120);

        /// <summary>
        /// Each call creates a new Font, and Font is IDisposable, so the caller owns it and should
        /// dispose it when done.
        /// </summary>
        public static Font Regular(float size)
        {
            return new Font("Segoe UI", size);
        }

        /// <summary>
        /// Same as Regular but bold; each call likewise returns a new Font that the caller must
        /// dispose.
        /// </summary>
        public static Font Bold(float size)
        {
            return new Font("Segoe UI", size, FontStyle.Bold);
        }
    }
}
