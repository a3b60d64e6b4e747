using System;

namespace DalvoRo.Modules.Milsim.Handheld
{
    // Fits a 3:2 crop inside a dragged rectangle of a source sheet. The crop is shrunk slightly by the
    // overscan and centred on the dragged rectangle. Pure rectangle math.
    internal static class FlagCoverFit
    {
        /// <summary>
        /// Bumped by hand when the crop rule changes; nothing in this file reads it.
        /// </summary>
        internal const int Version = 1;

        // Sheet dimensions the 3:2 crop aspect is taken from.
        internal const int Width = 768;
        internal const int Height = 512;

        // The crop is shrunk by this factor on both axes.
        internal const float Overscan = 1.015f;

        // Crop of a sourceWidth x sourceHeight sheet for a dragged rect of left..right by
        // bottom..top (pixel coordinates). Returns offsetX, offsetY in 0..1 of the sheet and widthU,
        // heightU as the fractional sheet span covered. An unusable rect throws.
        internal static (float offsetX, float offsetY, float widthU, float heightU) Crop(
            int sourceWidth,
            int sourceHeight,
            int left,
            int bottom,
            int right,
            int top)
        {
            if (
                sourceWidth <= 0
                || sourceHeight <= 0
                || left < 0
                || bottom < 0
                || right > sourceWidth
                || top > sourceHeight
                || right <= left
                || top <= bottom
            )
            {
                // Every rejected argument is reported under sourceWidth's name, even when left,
                // right, bottom or top is at fault.
                throw new ArgumentOutOfRangeException(nameof(sourceWidth));
            }

            float dragWidth = right - left;
            float dragHeight = top - bottom;
            float sheetAspect = (float)Width / Height;
            // If the drag is wider than 3:2, its width is cut to match the height; otherwise its
            // height is cut. Example: a 300 x 100 drag is wider than 1.5, so the width becomes
            // 150. The overscan then makes it 147.8 x 98.5.
            if (dragWidth / dragHeight > sheetAspect)
            {
                dragWidth = dragHeight * sheetAspect;
            }
            else
            {
                dragHeight = dragWidth / sheetAspect;
            }

            // The aspect fit never grows past the dragged rect; the overscan only trims it further.
            dragWidth /= Overscan;
            dragHeight /= Overscan;

            // The crop is centred on the dragged rect, so equal margins are trimmed from both
            // sides. Continuing the example with left 100 and right 400: the centre is 250 and
            // offsetX is 250 − 73.9 = 176.1 px, which is 0.176 on a 1000 px sheet.
            float centerU = (left + right) * 0.5f;
            float centerV = (bottom + top) * 0.5f;
            float widthU = dragWidth / sourceWidth;
            float heightU = dragHeight / sourceHeight;
            float offsetX = centerU - dragWidth * 0.5f;
            float offsetY = centerV - dragHeight * 0.5f;
            return (offsetX / sourceWidth, offsetY / sourceHeight, widthU, heightU);
        }
    }
}
