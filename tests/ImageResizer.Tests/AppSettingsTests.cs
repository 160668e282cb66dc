/*
 * Checks that all six settings written by Save(path) load back unchanged. It also checks that Load
 * clamps hand-edited values: quality 150 becomes 100 and radius -5 becomes 0.
 */
using System.IO;
using ImageResizer.App;
using ImageResizer.Core;
using Xunit;

namespace ImageResizer.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void SavedSettings_LoadBack_AndHandEditedValuesAreClamped()
        {
            // The random folder does not exist yet, so Save has to create it for the values to
            // load back.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");
            try
            {
                new AppSettings
                {
                    Format = OutputFormat.Jpeg,
                    JpegQuality = 55,
                    Mode = ResizeMode.Fill,
                    CornerRadiusPixels = 12,
                    UsePercentUnits = true,
                    AspectLockEnabled = false,
                }.Save(path);

                var loaded = AppSettings.Load(path);
                Assert.Equal(OutputFormat.Jpeg, loaded.Format);
                Assert.Equal(55, loaded.JpegQuality);
                Assert.Equal(ResizeMode.Fill, loaded.Mode);
                Assert.Equal(12, loaded.CornerRadiusPixels);
                Assert.True(loaded.UsePercentUnits);
                Assert.False(loaded.AspectLockEnabled);

                // Fields missing from this JSON are not checked; only the two out-of-range values
                // are.
                File.WriteAllText(path, "{\"JpegQuality\":150,\"CornerRadiusPixels\":-5}");
                var edited = AppSettings.Load(path);
                Assert.Equal(100, edited.JpegQuality);
                Assert.Equal(0, edited.CornerRadiusPixels);
            }
            finally
            {
                // Deletes the random folder along with its settings file.
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }
    }
}
