using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using ImageResizer.App;

// The timing of the pipeline tests is kept clear of other tests' renders.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ImageResizer.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// The pipeline posts its events to the creating thread's SynchronizationContext; a plain
        /// one posts them to the thread pool, whatever the test runner installs.
        /// </summary>
        public static MainViewModel NewViewModel()
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            return new MainViewModel();
        }

        public static Bitmap SolidBitmap(int width, int height, Color color, PixelFormat format = PixelFormat.Format32bppArgb)
        {
            var bitmap = new Bitmap(width, height, format);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
            }
            return bitmap;
        }

        public static Bitmap Decode(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var decoded = new Bitmap(stream))
            {
                return new Bitmap(decoded);
            }
        }

        /// <summary>
        /// Pumps this thread's dispatcher, so the view model's debounce timer ticks, until the
        /// condition holds or the time runs out; returns the condition.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, double seconds = 10)
        {
            var frame = new DispatcherFrame();
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            timer.Tick += (s, e) =>
            {
                if (condition() || DateTime.UtcNow > deadline)
                {
                    frame.Continue = false;
                }
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
            timer.Stop();
            return condition();
        }

        /// <summary>
        /// Applies a change and waits for the render it leads to. Ready is the last thing the view
        /// model sets for a completed render.
        /// </summary>
        public static PreviewResult RenderAfter(MainViewModel viewModel, Action change)
        {
            var previous = viewModel.LatestResult;
            change();
            Xunit.Assert.True(PumpUntil(() => viewModel.LatestResult != previous && viewModel.Status == AppStatus.Ready), "no preview arrived");
            return viewModel.LatestResult;
        }
    }
}
