using System;
using System.Drawing;
using System.Threading;
using ImageResizer.Core;

namespace ImageResizer.App
{
    /// <summary>
    /// Renders previews on a worker thread, one at a time. A new request replaces the one still
    /// waiting, and only the newest request's outcome is raised. Events are posted to the
    /// SynchronizationContext of the thread that created the pipeline, which is the UI thread.
    /// </summary>
    public sealed class PreviewPipeline
    {
        private const string RenderFailedKey = "PreviewRenderFailed";
        private readonly object _gate = new object();
        private readonly SynchronizationContext _context = SynchronizationContext.Current ?? new SynchronizationContext();
        private Job _pending;
        private Job _running;
        private bool _workerActive;
        /// <summary>
        /// Id of the newest request. An outcome carrying another id has been superseded and is
        /// dropped.
        /// </summary>
        private int _latestId;
        private Bitmap _latestSource;

        public event Action<PreviewResult> Completed;
        public event Action<string> Failed;

        public void Request(Bitmap source, ResizeRequest request, OutputFormat format, int jpegQuality, byte[] reusableSourceBytes)
        {
            lock (_gate)
            {
                _pending = new Job
                {
                    Id = ++_latestId,
                    Source = source,
                    Request = request,
                    Format = format,
                    JpegQuality = jpegQuality,
                    ReusableSourceBytes = reusableSourceBytes,
                };
                _latestSource = source;
                if (_workerActive)
                {
                    return;
                }
                _workerActive = true;
            }
            new Thread(RenderPending) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Disposes a source that was replaced or cleared: at once when no render uses it, else
        /// when that render ends. Outcomes still due from it are not raised.
        /// </summary>
        public void RetireSource(Bitmap source)
        {
            if (source == null)
            {
                return;
            }
            lock (_gate)
            {
                if (ReferenceEquals(source, _latestSource))
                {
                    _latestId++;
                    _pending = null;
                    _latestSource = null;
                }
                if (_running != null && ReferenceEquals(_running.Source, source))
                {
                    _running.DisposeSourceAfterRender = true;
                    return;
                }
            }
            source.Dispose();
        }

        private void RenderPending()
        {
            while (true)
            {
                Job job;
                lock (_gate)
                {
                    job = _pending;
                    _pending = null;
                    _running = job;
                    if (job == null)
                    {
                        _workerActive = false;
                        return;
                    }
                }
                PreviewResult result = null;
                try
                {
                    result = Render(job);
                }
                catch (Exception)
                {
                    // A null result is raised as PreviewRenderFailed.
                }
                bool disposeSource;
                lock (_gate)
                {
                    _running = null;
                    disposeSource = job.DisposeSourceAfterRender;
                }
                if (disposeSource)
                {
                    job.Source.Dispose();
                }
                _context.Post(_ => Raise(job.Id, result), null);
            }
        }

        /// <summary>
        /// Reusable source bytes are the output as they are; otherwise the source is rendered and
        /// encoded.
        /// </summary>
        private static PreviewResult Render(Job job)
        {
            byte[] bytes = job.ReusableSourceBytes;
            if (bytes == null)
            {
                using (Bitmap rendered = ImageProcessor.Render(job.Source, job.Request))
                {
                    bytes = ImageEncoder.Encode(rendered, job.Format, job.JpegQuality);
                }
            }
            return new PreviewResult(job.Request.TargetWidth, job.Request.TargetHeight, bytes);
        }

        private void Raise(int jobId, PreviewResult result)
        {
            lock (_gate)
            {
                if (jobId != _latestId)
                {
                    return;
                }
            }
            if (result != null)
            {
                Completed?.Invoke(result);
            }
            else
            {
                Failed?.Invoke(RenderFailedKey);
            }
        }

        private sealed class Job
        {
            public int Id;
            public Bitmap Source;
            public ResizeRequest Request;
            public OutputFormat Format;
            public int JpegQuality;
            public byte[] ReusableSourceBytes;
            public bool DisposeSourceAfterRender;
        }
    }
}
