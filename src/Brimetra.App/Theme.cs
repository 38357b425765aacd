using System.Drawing;

namespace Brimetra.App
{
    /// <summary>界面配色与字体。</summary>
    public static class Theme
    {
        /// <summary>
        /// All Color values are shared read-only settings, so changing one recolours every control
        /// that uses it.
        /// </summary>
        public static readonly Color Primary = Color.FromArgb(46, 125, 50);
        public static readonly Color PrimaryDark = Color.FromArgb(27, 94, 32);
        public static readonly Color PrimaryLight = Color.FromArgb(232, 245, 233);
        public static readonly Color Bg = Color.FromArgb(246, 247, 249);
        public static readonly Color Text = Color.FromArgb(33, 33, 33);
        public static readonly Color SubText = Color.FromArgb(117, 117, 117);
        public static readonly Color Border = Color.FromArgb(224, 224, 224);
        public static readonly Color Danger = Color.FromArgb(229, 57, 53);
        public static readonly Color Warn = Color.FromArgb(239, 108, 0);

        /// <summary>
        /// All text fonts share this one family, so changing it restyles every text font at once.
        /// FIcon uses its own emoji font.
        /// </summary>
        private const string Family = "Microsoft YaHei UI";
        /// <summary>
        /// These Font objects are static and shared by many controls, so disposing one breaks every
        /// control that still uses it.
        /// </summary>
        public static readonly Font FBody = new Font(Family, 10f);
        public static readonly Font FBold = new Font(Family, 10f, FontStyle.Bold);
        public static readonly Font FSmall = new Font(Family, 9f);
        public static readonly Font FSmallBold = new Font(Family, 9f, FontStyle.Bold);
        public static readonly Font FSubTitle = new Font(Family, 12f, FontStyle.Bold);
        public static readonly Font FTitle = new Font(Family, 16f, FontStyle.Bold);
        public static readonly Font FIcon = new Font("Segoe UI Emoji", 20f);
    }
}
