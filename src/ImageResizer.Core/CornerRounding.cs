/*
 * Rounds a bitmap's corners in place by making them transparent. Apply draws an anti-aliased
 * rounded rectangle onto a mask the size of the canvas. EraseAlphaOutsideMask then scales each
 * canvas pixel's alpha by the mask's alpha at the same position. Colour channels are left
 * untouched.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ImageResizer.Core
{
    public static class CornerRounding
    {
        private const double DegenerateSegmentPixels = 2.5;

        public static void Apply(Bitmap canvas, double radiusPixels)
        {
            // A zero or negative radius leaves the canvas unchanged and allocates nothing.
            if (radiusPixels <= 0) return;

            var width = canvas.Width;
            var height = canvas.Height;

            using (var mask = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(mask))
                using (var path = RoundedRectanglePath(width, height, radiusPixels))
                {
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // Pixels outside the filled path keep alpha 0, so they erase the canvas;
                    // anti-aliased edge pixels get partial alpha, which softens the cut.
                    g.Clear(Color.Transparent);
                    g.FillPath(Brushes.White, path);
                }

                EraseAlphaOutsideMask(canvas, mask);
            }
        }

        private static void EraseAlphaOutsideMask(Bitmap canvas, Bitmap mask)
        {
            var bounds = new Rectangle(0, 0, canvas.Width, canvas.Height);
            // Both bitmaps are locked with the same bounds and 32-bit ARGB format, so a byte
            // offset means the same pixel in each; this format stores blue, green, red, alpha per
            // pixel, putting alpha at offset + 3.
            var canvasData = canvas.LockBits(bounds, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                var maskData = mask.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var canvasRow = new byte[canvasData.Stride];
                    var maskRow = new byte[maskData.Stride];

                    for (var y = 0; y < canvas.Height; y++)
                    {
                        var canvasLine = canvasData.Scan0 + y * canvasData.Stride;
                        var maskLine = maskData.Scan0 + y * maskData.Stride;
                        Marshal.Copy(canvasLine, canvasRow, 0, canvasData.Stride);
                        Marshal.Copy(maskLine, maskRow, 0, maskData.Stride);

                        for (var x = 0; x < canvas.Width; x++)
                        {
                            var offset = x * 4;
                            var coverage = maskRow[offset + 3];
                            var original = canvasRow[offset + 3];
                            // Multiplying keeps existing transparency: alpha 200 under coverage
                            // 128 becomes 200 * 128 / 255 = 100.
                            canvasRow[offset + 3] = (byte)(original * coverage / 255);
                        }

                        Marshal.Copy(canvasRow, 0, canvasLine, canvasData.Stride);
                    }
                }
                finally
                {
                    mask.UnlockBits(maskData);
                }
            }
            finally
            {
                canvas.UnlockBits(canvasData);
            }
        }

        private static GraphicsPath RoundedRectanglePath(int width, int height, double radius)
        {
            // Each corner is an arc of an ellipse whose box is twice the radius, capped at the
            // image size; if less than DegenerateSegmentPixels of straight edge would remain, the
            // box takes the full dimension so opposite arcs meet. Example: width 100 and radius 49
            // give 98, leaving 2, so the box becomes 100 and the top edge is a half-ellipse.
            var cornerWidth = Math.Min(radius * 2, width);
            var cornerHeight = Math.Min(radius * 2, height);
            if (width - cornerWidth < DegenerateSegmentPixels) cornerWidth = width;
            if (height - cornerHeight < DegenerateSegmentPixels) cornerHeight = height;

            float w = (float)cornerWidth;
            float h = (float)cornerHeight;
            float halfW = w / 2f;
            float halfH = h / 2f;

            var path = new GraphicsPath();
            var topLeft = new RectangleF(0, 0, w, h);
            var topRight = new RectangleF(width - w, 0, w, h);
            var bottomRight = new RectangleF(width - w, height - h, w, h);
            var bottomLeft = new RectangleF(0, height - h, w, h);

            // Arcs sweep clockwise, and each AddLine joins one arc's end to the next arc's start;
            // the line has zero length when the boxes meet.
            path.AddArc(topLeft, 180, 90);
            path.AddLine(topLeft.Right - halfW, 0, topRight.Left + halfW, 0);

            path.AddArc(topRight, 270, 90);
            path.AddLine(width, topRight.Bottom - halfH, width, bottomRight.Top + halfH);

            path.AddArc(bottomRight, 0, 90);
            path.AddLine(bottomRight.Right - halfW, height, bottomLeft.Left + halfW, height);

            path.AddArc(bottomLeft, 90, 90);
            path.AddLine(0, bottomLeft.Bottom - halfH, 0, topLeft.Top + halfH);

            path.CloseFigure();
            return path;
        }
    }
}
