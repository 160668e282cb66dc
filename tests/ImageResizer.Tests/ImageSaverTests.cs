/*
 * Checks that Save writes the exact bytes and returns SaveSuccess, and that it maps a missing
 * folder to SavePathNotWritable.
 */
using System.IO;
using ImageResizer.App;
using Xunit;

namespace ImageResizer.Tests
{
    public class ImageSaverTests
    {
        [Fact]
        public void Save_WritesTheBytesAndReportsSuccess()
        {
            // GetTempFileName creates the file, so this also covers overwriting.
            string path = Path.GetTempFileName();
            try
            {
                var bytes = new byte[] { 1, 2, 3, 4 };

                Assert.Equal("SaveSuccess", ImageSaver.Save(bytes, path));
                Assert.Equal(bytes, File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Save_IntoAMissingFolder_ReportsPathNotWritable()
        {
            // The random folder is never created, so the write throws DirectoryNotFoundException.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "out.png");

            Assert.Equal("SavePathNotWritable", ImageSaver.Save(new byte[] { 1 }, path));
        }
    }
}
