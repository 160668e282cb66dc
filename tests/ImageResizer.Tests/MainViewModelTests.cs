/*
 * Drives MainViewModel through the same properties the window binds, then waits with RenderAfter
 * or PumpUntil for the pipeline's posted outcome. The tests cover the aspect-locked size, pixel
 * and percent conversion, Fit margins with rounded corners, JPEG quality, reuse of untouched PNG
 * bytes, rejected size text and a failed render. Each source is first rendered once, so a later
 * RenderAfter can tell the next result apart from it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ImageResizer.App;
using ImageResizer.Core;
using Xunit;
using static ImageResizer.Tests.TestSupport;

namespace ImageResizer.Tests
{
    public class MainViewModelTests
    {
        [Fact]
        public void SetSource_ThenNewWidth_RendersThePreviewAtTheLockedSize()
        {
            var viewModel = NewViewModel();
            using (var source = SolidBitmap(40, 30, Color.Red))
            {
                RenderAfter(viewModel, () => viewModel.SetSource(source, null));

                // The aspect lock is on in a new view model: a width of 20 from 40 gives a height
                // of 30 × 20 / 40 = 15.
                var result = RenderAfter(viewModel, () => viewModel.TargetWidthText = "20");

                Assert.StartsWith("20×15 · ", viewModel.ResultSizeText);
                using (var decoded = Decode(result.EncodedBytes))
                {
                    Assert.Equal(new Size(20, 15), decoded.Size);
                }
            }
        }

        [Fact]
        public void AspectLockAndUnitSwitch_GiveTheDocumentedNumbers()
        {
            // A 400×300 source keeps the 4:3 aspect of the comments' 4000×3000 example.
            var viewModel = NewViewModel();
            using (var source = SolidBitmap(400, 300, Color.Gray))
            {
                // Waiting for the first render keeps the source alive while it is drawn; no
                // later render starts, since nothing pumps the debounce timer.
                RenderAfter(viewModel, () => viewModel.SetSource(source, null));

                viewModel.TargetWidthText = "333";
                // 333 × 300 / 400 = 249.75, which is rounded to 250.
                Assert.Equal("250", viewModel.TargetHeightText);

                // px → %: 333 of 400 is 83 %, 250 of 300 is 83 %.
                viewModel.UsePercentUnits = true;
                Assert.Equal("83", viewModel.TargetWidthText);
                Assert.Equal("83", viewModel.TargetHeightText);

                // In percent the typed text is copied to the other side.
                viewModel.TargetWidthText = "33";
                Assert.Equal("33", viewModel.TargetHeightText);

                // % → px: 33 % of 400 is 132, of 300 is 99.
                viewModel.IsPixelUnits = true;
                Assert.Equal("132", viewModel.TargetWidthText);
                Assert.Equal("99", viewModel.TargetHeightText);

                viewModel.AspectLockEnabled = false;
                viewModel.TargetWidthText = "50";
                // With the lock off, a new width leaves the height as it was.
                Assert.Equal("99", viewModel.TargetHeightText);
            }
        }

        [Fact]
        public void FitWithWhiteBackgroundAndRadius_LeavesWhiteMarginsAndTransparentCorners()
        {
            var viewModel = NewViewModel();
            using (var source = SolidBitmap(40, 20, Color.Red))
            {
                RenderAfter(viewModel, () => viewModel.SetSource(source, null));

                // All five changes go in one action, so the result waited for reflects every one
                // of them.
                var result = RenderAfter(viewModel, () =>
                {
                    viewModel.AspectLockEnabled = false;
                    viewModel.TargetHeightText = "40";
                    viewModel.IsFitSelected = true;
                    viewModel.IsBackgroundWhite = true;
                    viewModel.CornerRadiusPixels = 8;
                });

                // With a 40×40 box, the 40×20 source is centred in rows 10 to 29, so (20, 3) lies
                // in the white margin and (20, 20) in the image. (0, 0) is in a margin too, yet
                // transparent, so the radius rounds the whole canvas.
                using (var decoded = Decode(result.EncodedBytes))
                {
                    Assert.Equal(0, decoded.GetPixel(0, 0).A);
                    Assert.Equal(Color.White.ToArgb(), decoded.GetPixel(20, 3).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), decoded.GetPixel(20, 20).ToArgb());
                }
            }
        }

        [Fact]
        public void JpegOutput_IsEncodedAtTheChosenQuality()
        {
            var viewModel = NewViewModel();
            using (var source = SolidBitmap(32, 32, Color.SteelBlue))
            {
                RenderAfter(viewModel, () => viewModel.SetSource(source, null));

                var result = RenderAfter(viewModel, () =>
                {
                    viewModel.IsFormatJpeg = true;
                    viewModel.JpegQuality = 40;
                });

                // JpegQuality.Estimate on the encoded bytes must give back the quality set on the
                // view model.
                Assert.Equal(40, Core.JpegQuality.Estimate(result.EncodedBytes));
            }
        }

        [Fact]
        public void UntouchedPngFile_ComesBackByteForByte()
        {
            // A 24-bit file: a re-encode of the 32-bit render would not give these bytes.
            string path = Path.GetTempFileName();
            try
            {
                using (var original = SolidBitmap(24, 16, Color.Olive, PixelFormat.Format24bppRgb))
                {
                    original.Save(path, ImageFormat.Png);
                }
                var loaded = ImageLoader.FromFile(path);
                var viewModel = NewViewModel();

                // The five-argument SetSource passes the loader's format details. With nothing
                // changed, the result is the file's own bytes, since PreviewPipeline.Render
                // returns reusable bytes without encoding.
                var result = RenderAfter(viewModel, () => viewModel.SetSource(loaded.Image, loaded.SourcePath,
                    loaded.SourceFormat, loaded.ReusableBytesFormat, loaded.SourceJpegQuality));

                Assert.Equal(File.ReadAllBytes(path), result.EncodedBytes);
                loaded.Image.Dispose();
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void InvalidSizeText_ShowsTheNoteAndStartsNoRender()
        {
            var viewModel = NewViewModel();
            using (var source = SolidBitmap(40, 30, Color.Red))
            {
                var shown = RenderAfter(viewModel, () => viewModel.SetSource(source, null));

                viewModel.TargetWidthText = "12a";
                // The condition never holds, so this pumps the full half second, giving any
                // debounced render time to start.
                PumpUntil(() => false, 0.5);

                Assert.Equal(Strings.InvalidSizeInput, viewModel.StatusText);
                Assert.False(viewModel.IsBusy);
                // Same object as the first result: no render replaced it.
                Assert.Same(shown, viewModel.LatestResult);
            }
        }

        [Fact]
        public void FailedRender_ShowsThePreviewErrorTitle()
        {
            var viewModel = NewViewModel();
            // The encoder rejects quality 0, which the window's slider never offers.
            viewModel.JpegQuality = 0;
            using (var source = SolidBitmap(10, 10, Color.Red))
            {
                // No RenderAfter here, since it waits for Ready and this render only fails.
                viewModel.SetSource(source, null);

                Assert.True(PumpUntil(() => viewModel.IsErrorVisible));
                Assert.Equal(Strings.ErrorTitlePreview, viewModel.ErrorTitle);
                // No render has succeeded, so there is no result to show.
                Assert.False(viewModel.HasResult);
            }
        }
    }
}
