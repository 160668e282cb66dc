/*
 * Checks that FromFile reports a JPEG's format and its encoded quality at 70 and 100. It also
 * checks for the FileNotFound key on a path that does not exist.
 */
using System.Drawing;
using System.IO;
using ImageResizer.App;
using ImageResizer.Core;
using Xunit;
using static ImageResizer.Tests.TestSupport;

namespace ImageResizer.Tests
{
    public class ImageLoaderTests
    {
        [Theory]
        [InlineData(70)]
        [InlineData(100)]
        public void FromFile_Jpeg_GivesTheJpegFormatAndItsQuality(int quality)
        {
            // The temp file has no image extension, so the format has to come from the bytes.
            string path = Path.GetTempFileName();
            try
            {
                using (var bitmap = SolidBitmap(16, 16, Color.Orange))
                {
                    File.WriteAllBytes(path, ImageEncoder.Encode(bitmap, OutputFormat.Jpeg, quality));
                }

                var loaded = ImageLoader.FromFile(path);

                Assert.NotNull(loaded.Image);
                Assert.Equal(OutputFormat.Jpeg, loaded.SourceFormat);
                Assert.Equal(quality, loaded.SourceJpegQuality);
                // The caller owns the loaded bitmap.
                loaded.Image.Dispose();
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FromFile_MissingPath_GivesFileNotFound()
        {
            // Only the random folder is missing, and that must still give FileNotFound.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "missing.png");

            Assert.Equal("FileNotFound", ImageLoader.FromFile(path).ErrorKey);
        }
    }
}
