/*
 * Supplies fill brushes and border colours for custom buttons, all derived from one primary colour
 * by blending it linearly toward white or black.
 */
using System.Drawing;

namespace CustomUI
{
    public class ButtonColours
    {
        private static readonly Color Primary = Color.FromArgb(255, 229, 27, 36);
        /// <summary>
        /// Blending in 32% white lifts each channel, e.g. red 229 becomes (int)(0.32*255 +
        /// 0.68*229) = 237.
        /// </summary>
        private static readonly Color Primary_light = WhiteOverlay(Primary, 0.32);
        private static readonly Color Primary_dark = Overlay(Primary, Color.Black, 0.32);

        /// <summary>
        /// Each read creates a new SolidBrush, which the caller then holds.
        /// </summary>
        public static Brush ButtonColor => new SolidBrush(Primary);

        public static Brush ClickedButtonColor => new SolidBrush(Primary_light);

        public static Color BorderColour => Primary_dark;
        public static Color ClickedBorderColour => Primary;

        public static Color SpacerColour => Color.DarkGray;

        public static Brush AnnotationTextDark => Brushes.Black;
        public static Brush AnnotationTextBright => Brushes.White;

        public static Brush ClickedButtonColour => new SolidBrush(WhiteOverlay(Primary, 0.32));
        public static Brush HoverButtonColour => new SolidBrush(Overlay(Primary, Color.Black, 0.04));

        public static Color HoverBorderColour => WhiteOverlay(Primary, 0.86);

        /// <summary>
        /// Blends each channel linearly and truncates, with alpha forced to 255; ratio 0 keeps the
        /// original and 1 gives the overlay, while ratios outside 0 to 1 can push a channel past
        /// the range FromArgb accepts.
        /// </summary>
        public static Color WhiteOverlay(Color original, double ratio)
        {
            Color colour = Color.White;
            return Color.FromArgb(255, (int)(ratio * colour.R + (1 - ratio) * original.R),
                (int)(ratio * colour.G + (1 - ratio) * original.G),
                (int)(ratio * colour.B + (1 - ratio) * original.B));
        }

        public static Color Overlay(Color original, Color overlay, double ratio)
        {
            return Color.FromArgb(255, (int)(ratio * overlay.R + (1 - ratio) * original.R),
                (int)(ratio * overlay.G + (1 - ratio) * original.G),
                (int)(ratio * overlay.B + (1 - ratio) * original.B));
        }
    }
}
