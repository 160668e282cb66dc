/*
 * Serialises a bitmap to an in-memory PNG or JPEG file and returns its bytes; JPEG output goes
 * through the encoder found by MIME type so a quality setting can be passed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ImageResizer.Core
{
    public enum OutputFormat { Png, Jpeg }

    public static class ImageEncoder
    {
        public static byte[] Encode(Bitmap bitmap, OutputFormat format, int jpegQuality)
        {
            // Quality is checked even for PNG, where it is otherwise ignored.
            if (jpegQuality < 1 || jpegQuality > 100) throw new ArgumentOutOfRangeException(nameof(jpegQuality));

            using (var stream = new MemoryStream())
            {
                if (format == OutputFormat.Jpeg)
                {
                    var encoder = FindEncoder("image/jpeg");
                    using (var parameters = new EncoderParameters(1))
                    {
                        // The quality value is passed as a long, the type this encoder parameter
                        // expects.
                        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)jpegQuality);
                        bitmap.Save(stream, encoder, parameters);
                    }
                }
                else
                {
                    bitmap.Save(stream, ImageFormat.Png);
                }
                return stream.ToArray();
            }
        }

        private static ImageCodecInfo FindEncoder(string mimeType)
        {
            // Returns the first installed encoder whose MIME type matches exactly, or null when
            // none does.
            return Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.MimeType == mimeType);
        }
    }
}
