/*
 * Works out where a source image lands on a target canvas. Compute returns the destination
 * rectangle and scale, and IsUpscale reports whether that placement enlarges the image; both rely
 * on RawScale.
 */
using System;

namespace ImageResizer.Core
{
    public enum ResizeMode { Fit, Fill, Stretch }

    public struct Layout
    {
        public int DestX;
        public int DestY;
        public int DestWidth;
        public int DestHeight;
        public double Scale;
    }

    public static class Geometry
    {
        public static Layout Compute(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight, ResizeMode mode)
        {
            if (mode == ResizeMode.Stretch)
            {
                // Stretch fills the target exactly and reports Scale 1 whatever the real ratio.
                return new Layout
                {
                    DestX = 0,
                    DestY = 0,
                    DestWidth = targetWidth,
                    DestHeight = targetHeight,
                    Scale = 1,
                };
            }

            // Fit takes the smaller ratio so the whole image fits, and Fill takes the larger so it
            // covers the target. The result is centred, with negative offsets where it overhangs.
            // Example: 400x200 into 100x100 gives Fit 100x50 at Y 25, and Fill 200x100 at X -50.
            var scale = RawScale(sourceWidth, sourceHeight, targetWidth, targetHeight, mode);
            var destWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
            var destHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));
            // Math.Round rounds halves to even by default, so a leftover of 49 gives an offset of
            // 24.
            var destX = (int)Math.Round((targetWidth - destWidth) / 2.0);
            var destY = (int)Math.Round((targetHeight - destHeight) / 2.0);

            return new Layout
            {
                DestX = destX,
                DestY = destY,
                DestWidth = destWidth,
                DestHeight = destHeight,
                Scale = scale,
            };
        }

        public static bool IsUpscale(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight, ResizeMode mode)
        {
            if (mode == ResizeMode.Stretch)
            {
                return targetWidth > sourceWidth || targetHeight > sourceHeight;
            }
            return RawScale(sourceWidth, sourceHeight, targetWidth, targetHeight, mode) > 1.0;
        }

        private static double RawScale(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight, ResizeMode mode)
        {
            var widthRatio = (double)targetWidth / sourceWidth;
            var heightRatio = (double)targetHeight / sourceHeight;
            return mode == ResizeMode.Fill ? Math.Max(widthRatio, heightRatio) : Math.Min(widthRatio, heightRatio);
        }
    }
}
