/*
 * Tests PreviewPipeline directly. A request superseded during a render raises nothing, and a
 * source retired mid-render is disposed only after that render, with its result dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Threading;
using ImageResizer.App;
using ImageResizer.Core;
using Xunit;
using static ImageResizer.Tests.TestSupport;

namespace ImageResizer.Tests
{
    public class PreviewPipelineTests
    {
        private readonly ConcurrentQueue<PreviewResult> _completed = new ConcurrentQueue<PreviewResult>();
        private readonly PreviewPipeline _pipeline;

        public PreviewPipelineTests()
        {
            // The pipeline captures SynchronizationContext.Current when constructed, so this plain
            // context must be set first. Its posts run on the thread pool, hence the concurrent
            // queue.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            _pipeline = new PreviewPipeline();
            _pipeline.Completed += result => _completed.Enqueue(result);
        }

        private void Request(Bitmap source, int side)
        {
            // Null reusable bytes make every request render and encode.
            _pipeline.Request(source, new ResizeRequest(side, side, ResizeMode.Stretch, 0, Color.Transparent),
                              OutputFormat.Png, 90, null);
        }

        [Fact]
        public void OnlyTheNewestRequestIsRaised()
        {
            using (var source = SolidBitmap(200, 200, Color.Red))
            {
                // The first render is under way when the second request comes.
                Request(source, 3000);
                Thread.Sleep(100);
                Request(source, 10);

                Assert.True(SpinWait.SpinUntil(() => !_completed.IsEmpty, TimeSpan.FromSeconds(10)));
                // Leaves time for a late outcome from the first render. Single shows it was
                // dropped because its id was no longer the latest.
                Thread.Sleep(300);

                var result = Assert.Single(_completed);
                Assert.Equal(10, result.Width);
            }
        }

        [Fact]
        public void SourceRetiredWhileRendering_IsDisposedAfterTheRenderAndItsResultDropped()
        {
            var source = SolidBitmap(200, 200, Color.Red);
            Request(source, 3000);
            Thread.Sleep(100);
            // The source is both the latest and the running job's, so RetireSource bumps the id
            // and flags the job instead of disposing now.
            _pipeline.RetireSource(source);
            Assert.False(IsDisposed(source));

            // A disposed GDI+ bitmap throws on any property read.
            Assert.True(SpinWait.SpinUntil(() => IsDisposed(source), TimeSpan.FromSeconds(10)));
            Thread.Sleep(300);
            Assert.Empty(_completed);
        }

        private static bool IsDisposed(Bitmap bitmap)
        {
            try
            {
                // The comparison is never true for a live bitmap; it only forces the property
                // read.
                return bitmap.Width < 0;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }
    }
}
