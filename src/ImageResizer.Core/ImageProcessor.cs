/*
 * Produces the resized image. ResizeRequest holds validated, immutable settings. Render places the
 * source with Geometry.Compute and draws it onto a new ARGB canvas filled with the background
 * colour, then cuts the corners with CornerRounding. The caller owns the returned bitmap, and the
 * source is only read.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ImageResizer.Core
{
    public sealed class ResizeRequest
    {
        public int TargetWidth { get; }
        public int TargetHeight { get; }
        public ResizeMode Mode { get; }
        public double CornerRadiusPixels { get; }
        public Color Background { get; }

        public ResizeRequest(
            int targetWidth,
            int targetHeight,
            ResizeMode mode,
            double cornerRadiusPixels,
            Color background)
        {
            // Each target side is limited to 1 through 20000 pixels and the radius to 0 through
            // 100000, so a zero or negative size never reaches bitmap creation.
            if (targetWidth < 1 || targetWidth > 20000) throw new ArgumentOutOfRangeException(nameof(targetWidth));
            if (targetHeight < 1 || targetHeight > 20000) throw new ArgumentOutOfRangeException(nameof(targetHeight));
            if (cornerRadiusPixels < 0 || cornerRadiusPixels > 100000) throw new ArgumentOutOfRangeException(nameof(cornerRadiusPixels));

            TargetWidth = targetWidth;
            TargetHeight = targetHeight;
            Mode = mode;
            CornerRadiusPixels = cornerRadiusPixels;
            Background = background;
        }
    }

    public static class ImageProcessor
    {
        public static Bitmap Render(Bitmap source, ResizeRequest request)
        {
            var layout = Geometry.Compute(
                source.Width,
                source.Height,
                request.TargetWidth,
                request.TargetHeight,
                request.Mode);

            var canvas = new Bitmap(request.TargetWidth, request.TargetHeight, PixelFormat.Format32bppArgb);
            try
            {
                using (var g = Graphics.FromImage(canvas))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;

                    // Clearing first fills the letterbox area a Fit layout leaves; the corners are
                    // later made transparent whatever this colour is.
                    g.Clear(request.Background);

                    var destination = new Rectangle(layout.DestX, layout.DestY, layout.DestWidth, layout.DestHeight);
                    var sourceRect = new Rectangle(0, 0, source.Width, source.Height);
                    // For Fill the destination extends past the canvas, and the overhang is
                    // clipped, which crops the source evenly on both sides.
                    g.DrawImage(source, destination, sourceRect, GraphicsUnit.Pixel);
                }

                CornerRounding.Apply(canvas, request.CornerRadiusPixels);
                return canvas;
            }
            catch
            {
                // If drawing or rounding fails, the unreturned canvas is released before the
                // exception propagates.
                canvas.Dispose();
                throw;
            }
        }
    }
}
