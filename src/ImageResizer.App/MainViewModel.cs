/*
 * Holds the state behind an image resize window: the loaded source bitmap, the target size typed
 * as text in pixels or percent, the resize mode, background, corner radius and output format, and
 * the status and error text. Each setting raises change notifications and restarts a 150 ms
 * dispatcher timer. When the timer ticks, RequestPreview parses the sizes, builds a ResizeRequest
 * and hands it to PreviewPipeline, whose Completed or Failed events then update LatestResult or
 * the error state. With the aspect lock on, typing one side rewrites the other, and
 * _suppressReciprocalUpdate keeps the two size setters from triggering each other. StatusText is
 * picked from a pending note, or else from the current AppStatus.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using ImageResizer.Core;

namespace ImageResizer.App
{
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Text both size fields get when a source loads in percent mode, since 100 percent means
        /// the source's own size.
        /// </summary>
        private const string OneHundredPercentText = "100";
        /// <summary>
        /// Receives every preview request. Apart from ClearSource, its Completed and Failed events,
        /// wired in the constructor, are the only places IsBusy goes back to false.
        /// </summary>
        private readonly PreviewPipeline _pipeline = new PreviewPipeline();
        /// <summary>
        /// Merges rapid edits. Every change restarts this timer, so a preview is requested only
        /// after edits have paused for 150 ms.
        /// </summary>
        private readonly DispatcherTimer _debounceTimer;
        private Bitmap _source;
        private int _sourceWidth;
        private int _sourceHeight;
        /// <summary>
        /// Length of the source file in bytes, or null when there is no path or the length could
        /// not be read. It is used only by SourceSizeText.
        /// </summary>
        private long? _sourceBytes;
        private string _sourcePath;
        /// <summary>
        /// Format in which the source file's bytes may be handed on unchanged; null turns reuse
        /// off. TryReadReusableSourceBytes compares it with SelectedFormat.
        /// </summary>
        private OutputFormat? _reusableBytesFormat;
        /// <summary>
        /// JPEG quality the source was encoded with, when known. Reusing JPEG bytes requires
        /// JpegQuality to equal it, so null blocks reuse.
        /// </summary>
        private int? _sourceJpegQuality;
        /// <summary>
        /// True while this class writes the size texts itself. Those writes then skip the
        /// aspect-lock recalculation, so width and height do not keep rewriting each other.
        /// </summary>
        private bool _suppressReciprocalUpdate;
        /// <summary>
        /// True when _statusNote was set by this class's own size validation, not by ReportMessage.
        /// Only such notes are cleared automatically on the next valid request or completed
        /// preview.
        /// </summary>
        private bool _ownNoteActive;
        private bool _hasSource;
        private bool _isBusy;
        private AppStatus _status;
        /// <summary>
        /// When not null, it takes the place of the status-derived text in StatusText.
        /// </summary>
        private string _statusNote;
        private string _errorTitle;
        private string _errorBody;
        private string _targetWidthText = string.Empty;
        private string _targetHeightText = string.Empty;
        private bool _aspectLockEnabled = true;
        private bool _usePercentUnits;
        private ResizeMode _selectedMode;
        private BackgroundPreset _selectedBackground;
        private double _cornerRadiusPixels;
        private OutputFormat _selectedFormat;
        /// <summary>
        /// Default quality until a source supplies its own value through SetSource.
        /// </summary>
        private int _jpegQuality = 90;
        /// <summary>
        /// Null means no preview yet; HasResult and ResultSizeText are derived from it.
        /// </summary>
        private PreviewResult _latestResult;
        private bool _isUpscaleWarningVisible;

        public event PropertyChangedEventHandler PropertyChanged;

        public MainViewModel()
        {
            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _debounceTimer.Tick += DebounceTimer_Tick;
            // On success: clear busy, publish the result, drop only a validation note so that
            // notes from ReportMessage stay visible, and return to Ready.
            _pipeline.Completed += result =>
            {
                IsBusy = false;
                LatestResult = result;
                ClearOwnNoteIfActive();
                SetStatus(AppStatus.Ready);
            };
            // The pipeline reports failure as a message key, which ReportMessage maps to an error
            // or a note.
            _pipeline.Failed += errorKey =>
            {
                IsBusy = false;
                ReportMessage(errorKey);
            };
        }

        public bool HasSource
        {
            get { return _hasSource; }
            private set
            {
                if (_hasSource == value)
                {
                    return;
                }
                _hasSource = value;
                OnPropertyChanged("HasSource");
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                if (_isBusy == value)
                {
                    return;
                }
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public AppStatus Status
        {
            get { return _status; }
            // StatusText and IsErrorVisible are derived from Status, so they are notified with it.
            private set
            {
                if (_status == value)
                {
                    return;
                }
                _status = value;
                OnPropertyChanged("Status");
                OnPropertyChanged("StatusText");
                OnPropertyChanged("IsErrorVisible");
            }
        }

        public string StatusText
        {
            get
            {
                // A note comes before every status. SetNote moves an Error status back to Ready or
                // Empty, and the error path of ReportMessage clears the note, so a note and the
                // error panel never show together.
                if (_statusNote != null)
                {
                    return _statusNote;
                }
                switch (Status)
                {
                    case AppStatus.Busy:
                        return Strings.StatusBusy;
                    case AppStatus.Saved:
                        return Strings.StatusSaved;
                    case AppStatus.Error:
                        return Strings.StatusError;
                    case AppStatus.Ready:
                        // When the last request enlarges the image, the Ready state shows the
                        // upscale warning instead of the plain ready text.
                        return IsUpscaleWarningVisible ? Strings.UpscaleWarning : Strings.StatusReady;
                    default:
                        return Strings.StatusEmpty;
                }
            }
        }

        public bool IsErrorVisible
        {
            get { return Status == AppStatus.Error; }
        }

        public string ErrorTitle
        {
            get { return _errorTitle; }
            private set
            {
                if (_errorTitle == value)
                {
                    return;
                }
                _errorTitle = value;
                OnPropertyChanged("ErrorTitle");
                OnPropertyChanged("StatusText");
            }
        }

        public string ErrorBody
        {
            get { return _errorBody; }
            private set
            {
                if (_errorBody == value)
                {
                    return;
                }
                _errorBody = value;
                OnPropertyChanged("ErrorBody");
            }
        }

        public string TargetWidthText
        {
            get { return _targetWidthText; }
            set { SetTargetDimensionText(ref _targetWidthText, value, "TargetWidthText", true); }
        }

        public string TargetHeightText
        {
            get { return _targetHeightText; }
            set { SetTargetDimensionText(ref _targetHeightText, value, "TargetHeightText", false); }
        }

        /// <summary>
        /// Shared setter for both size texts. The field is stored and notified before the paired
        /// side is recalculated. The nested write to the other property then sees
        /// _suppressReciprocalUpdate, so it only stores, notifies and restarts the timer. Both
        /// writes from one keystroke therefore lead to a single preview once typing pauses.
        /// </summary>
        private void SetTargetDimensionText(ref string field, string value, string propertyName, bool isWidth)
        {
            if (field == value)
            {
                return;
            }
            field = value;
            OnPropertyChanged(propertyName);
            if (!_suppressReciprocalUpdate && AspectLockEnabled)
            {
                UpdateReciprocalDimension(value, isWidth);
            }
            RestartDebounce();
        }

        // Recomputes the dimension the aspect lock pairs with the one the user just typed. Source and target aspect
        // are kept identical in the user's current unit, which avoids the percent round-trip double-rounding drift.
        private void UpdateReciprocalDimension(string editedValue, bool editedIsWidth)
        {
            // Without a source there is no ratio to keep, and a zero side would cause a division
            // by zero below.
            if (_sourceWidth <= 0 || _sourceHeight <= 0)
            {
                return;
            }
            _suppressReciprocalUpdate = true;
            try
            {
                // In percent mode both sides share one percentage, so the typed text is copied as
                // is, even when it does not parse.
                if (UsePercentUnits)
                {
                    if (editedIsWidth)
                    {
                        TargetHeightText = editedValue;
                    }
                    else
                    {
                        TargetWidthText = editedValue;
                    }
                    return;
                }
                int editedValueInPixels;
                // Text that is not a valid integer, such as empty text, "12a" or a value beyond
                // int range, leaves the other side unchanged.
                if (!int.TryParse(editedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out editedValueInPixels))
                {
                    return;
                }
                if (editedIsWidth)
                {
                    // Example: for a 400×300 source, typing a width of 200 gives 200 × 300 / 400 =
                    // 150.
                    int height = (int)Math.Round(editedValueInPixels * (double)_sourceHeight / _sourceWidth);
                    TargetHeightText = height.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // Example: for a 400×300 source, typing a height of 100 gives 100 × 400 / 300
                    // = 133.33, which rounds to 133.
                    int width = (int)Math.Round(editedValueInPixels * (double)_sourceWidth / _sourceHeight);
                    TargetWidthText = width.ToString(CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                // Reset in finally so the flag cannot stay set if a nested setter throws.
                _suppressReciprocalUpdate = false;
            }
        }

        public bool AspectLockEnabled
        {
            get { return _aspectLockEnabled; }
            set
            {
                if (_aspectLockEnabled == value)
                {
                    return;
                }
                // Turning the lock on does not adjust the current sizes; it only affects later
                // edits.
                _aspectLockEnabled = value;
                OnPropertyChanged("AspectLockEnabled");
            }
        }

        public bool UsePercentUnits
        {
            get { return _usePercentUnits; }
            set
            {
                if (_usePercentUnits == value)
                {
                    return;
                }
                // Both texts are converted while they are still in the old unit, using the new
                // unit as the target. Example: a 400×300 source at 200×150 px becomes 50 % and 50
                // %, and converting back gives 200 and 150.
                string widthTextInTargetUnit = ConvertUnitsText(TargetWidthText, value, _sourceWidth);
                string heightTextInTargetUnit = ConvertUnitsText(TargetHeightText, value, _sourceHeight);
                _usePercentUnits = value;
                OnPropertyChanged("UsePercentUnits");
                OnPropertyChanged("IsPixelUnits");
                // The two sides were converted separately, so the aspect lock must not recalculate
                // one from the other in the new unit.
                _suppressReciprocalUpdate = true;
                try
                {
                    TargetWidthText = widthTextInTargetUnit;
                    TargetHeightText = heightTextInTargetUnit;
                }
                finally
                {
                    _suppressReciprocalUpdate = false;
                }
                // The size in pixels may have changed through rounding, so a new preview is
                // scheduled.
                RestartDebounce();
            }
        }

        public bool IsPixelUnits
        {
            get { return !UsePercentUnits; }
            set
            {
                // Only a true value acts. A false write is ignored, so unchecking this option
                // cannot switch units by itself.
                if (value)
                {
                    UsePercentUnits = false;
                }
            }
        }

        /// <summary>
        /// Returns the text unchanged when no source is loaded or the text is not an integer, so
        /// invalid input survives a unit switch. Example: 250 px of a 1000 px side gives 25 %, and
        /// 25 % of 1000 gives 250 px.
        /// </summary>
        private static string ConvertUnitsText(string currentText, bool toPercent, int sourceSide)
        {
            if (sourceSide <= 0)
            {
                return currentText;
            }
            int parsed;
            if (!int.TryParse(currentText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return currentText;
            }
            int converted = toPercent
                ? (int)Math.Round(parsed * 100.0 / sourceSide)
                : (int)Math.Round(parsed / 100.0 * sourceSide);
            return converted.ToString(CultureInfo.InvariantCulture);
        }

        public ResizeMode SelectedMode
        {
            get { return _selectedMode; }
            set
            {
                if (_selectedMode == value)
                {
                    return;
                }
                // IsBackgroundVisible depends on both the mode and the format, so it is also
                // raised in SelectedFormat.
                _selectedMode = value;
                OnPropertyChanged("SelectedMode");
                OnPropertyChanged("IsFitSelected");
                OnPropertyChanged("IsFillSelected");
                OnPropertyChanged("IsStretchSelected");
                OnPropertyChanged("IsBackgroundVisible");
                RestartDebounce();
            }
        }

        /// <summary>
        /// The bool views of SelectedMode, SelectedBackground and SelectedFormat all act only on
        /// true. A false write from a deselected option is ignored, so only the chosen option
        /// changes the value.
        /// </summary>
        public bool IsFitSelected
        {
            get { return SelectedMode == ResizeMode.Fit; }
            set { if (value) { SelectedMode = ResizeMode.Fit; } }
        }

        public bool IsFillSelected
        {
            get { return SelectedMode == ResizeMode.Fill; }
            set { if (value) { SelectedMode = ResizeMode.Fill; } }
        }

        public bool IsStretchSelected
        {
            get { return SelectedMode == ResizeMode.Stretch; }
            set { if (value) { SelectedMode = ResizeMode.Stretch; } }
        }

        public BackgroundPreset SelectedBackground
        {
            get { return _selectedBackground; }
            set
            {
                if (_selectedBackground == value)
                {
                    return;
                }
                _selectedBackground = value;
                OnPropertyChanged("SelectedBackground");
                OnPropertyChanged("IsBackgroundTransparent");
                OnPropertyChanged("IsBackgroundWhite");
                OnPropertyChanged("IsBackgroundBlack");
                RestartDebounce();
            }
        }

        public bool IsBackgroundTransparent
        {
            get { return SelectedBackground == BackgroundPreset.Transparent; }
            set { if (value) { SelectedBackground = BackgroundPreset.Transparent; } }
        }

        public bool IsBackgroundWhite
        {
            get { return SelectedBackground == BackgroundPreset.White; }
            set { if (value) { SelectedBackground = BackgroundPreset.White; } }
        }

        public bool IsBackgroundBlack
        {
            get { return SelectedBackground == BackgroundPreset.Black; }
            set { if (value) { SelectedBackground = BackgroundPreset.Black; } }
        }

        public double CornerRadiusPixels
        {
            get { return _cornerRadiusPixels; }
            set
            {
                if (_cornerRadiusPixels == value)
                {
                    return;
                }
                // A nonzero radius also rules out reusing the source bytes.
                _cornerRadiusPixels = value;
                OnPropertyChanged("CornerRadiusPixels");
                OnPropertyChanged("RadiusPreviewCornerRadius");
                RestartDebounce();
            }
        }

        public double RadiusPreviewCornerRadius
        {
            // Maps the pixel radius so that 128 px becomes 12. Example: 64 gives 6, and 20 gives
            // 1.875, which rounds to 2.
            get { return Math.Round(CornerRadiusPixels / 128.0 * 12.0); }
        }

        public OutputFormat SelectedFormat
        {
            get { return _selectedFormat; }
            set
            {
                if (_selectedFormat == value)
                {
                    return;
                }
                _selectedFormat = value;
                OnPropertyChanged("SelectedFormat");
                OnPropertyChanged("IsFormatPng");
                OnPropertyChanged("IsFormatJpeg");
                OnPropertyChanged("IsJpegQualityVisible");
                OnPropertyChanged("IsBackgroundVisible");
                RestartDebounce();
            }
        }

        public bool IsFormatPng
        {
            get { return SelectedFormat == OutputFormat.Png; }
            set { if (value) { SelectedFormat = OutputFormat.Png; } }
        }

        public bool IsFormatJpeg
        {
            get { return SelectedFormat == OutputFormat.Jpeg; }
            set { if (value) { SelectedFormat = OutputFormat.Jpeg; } }
        }

        public int JpegQuality
        {
            get { return _jpegQuality; }
            set
            {
                if (_jpegQuality == value)
                {
                    return;
                }
                _jpegQuality = value;
                OnPropertyChanged("JpegQuality");
                RestartDebounce();
            }
        }

        public bool IsJpegQualityVisible
        {
            get { return SelectedFormat == OutputFormat.Jpeg; }
        }

        public bool IsBackgroundVisible
        {
            // JPEG cannot store transparency, so the background choice is offered for JPEG in
            // every mode.
            get { return SelectedMode == ResizeMode.Fit || SelectedFormat == OutputFormat.Jpeg; }
        }

        public PreviewResult LatestResult
        {
            get { return _latestResult; }
            private set
            {
                // There is no equality check, so every assignment, including null, notifies the
                // result display.
                _latestResult = value;
                OnPropertyChanged("LatestResult");
                OnPropertyChanged("ResultSizeText");
                OnPropertyChanged("HasResult");
            }
        }

        public bool HasResult
        {
            get { return LatestResult != null; }
        }

        public string SourceSizeText
        {
            get
            {
                if (_sourceWidth <= 0 || _sourceHeight <= 0)
                {
                    return Strings.MetricsEmptyValue;
                }
                // Example: 1920 and 1080 with a known file size give "1920×1080 · " followed by
                // the weight from FormatWeight.
                string text = string.Format("{0}×{1}", _sourceWidth, _sourceHeight);
                if (_sourceBytes != null)
                {
                    text += " · " + FormatWeight(_sourceBytes.Value);
                }
                return text;
            }
        }

        public string ResultSizeText
        {
            get
            {
                if (LatestResult == null)
                {
                    return Strings.MetricsEmptyValue;
                }
                return string.Format("{0}×{1} · {2}", LatestResult.Width, LatestResult.Height, FormatWeight(LatestResult.Bytes));
            }
        }

        public bool IsUpscaleWarningVisible
        {
            get { return _isUpscaleWarningVisible; }
            private set
            {
                if (_isUpscaleWarningVisible == value)
                {
                    return;
                }
                _isUpscaleWarningVisible = value;
                OnPropertyChanged("IsUpscaleWarningVisible");
                OnPropertyChanged("StatusText");
            }
        }

        /// <summary>
        /// Sizes below 1 MiB are shown as whole kilobytes with invariant digits: 1536 bytes is 1.5
        /// KB, which rounds to 2. Larger sizes are shown in megabytes with one decimal, using the
        /// current UI culture's separator: 2,621,440 bytes gives 2.5. Each number is followed by
        /// the matching localized unit.
        /// </summary>
        private static string FormatWeight(long bytes)
        {
            const long mb = 1024L * 1024L;
            if (bytes < mb)
            {
                long kb = (long)Math.Round(bytes / 1024.0);
                return kb.ToString(CultureInfo.InvariantCulture) + " " + Strings.KilobytesUnit;
            }
            double megabytes = bytes / 1024.0 / 1024.0;
            return megabytes.ToString("F1", CultureInfo.CurrentUICulture) + " " + Strings.MegabytesUnit;
        }

        public void RetirePreviousSource(Bitmap oldSource)
        {
            // The old bitmap is passed to the pipeline rather than kept here; this class's own
            // reference is replaced by SetSource or cleared by ClearSource.
            _pipeline.RetireSource(oldSource);
        }

        /// <summary>
        /// Resets everything derived from the source; the target texts and output settings stay.
        /// The debounce timer is not stopped, but a later tick does nothing because RequestPreview
        /// returns when _source is null.
        /// </summary>
        public void ClearSource()
        {
            _source = null;
            _sourceWidth = 0;
            _sourceHeight = 0;
            _sourceBytes = null;
            _sourcePath = null;
            _reusableBytesFormat = null;
            _sourceJpegQuality = null;
            LatestResult = null;
            HasSource = false;
            IsBusy = false;
            OnPropertyChanged("SourceSizeText");
            ClearMessage();
        }

        public void SetSource(Bitmap source, string sourcePath, OutputFormat? sourceFormat = null, OutputFormat? reusableBytesFormat = null, int? sourceJpegQuality = null)
        {
            // The format and quality are applied first. Their setters restart the timer, but the
            // Stop call below cancels that, and the preview is requested right away instead.
            if (sourceFormat.HasValue)
            {
                SelectedFormat = sourceFormat.Value;
            }
            if (sourceJpegQuality.HasValue)
            {
                // Without a known quality the current value stays. _sourceJpegQuality is then
                // null, which never equals JpegQuality, so JPEG bytes are not reused.
                JpegQuality = sourceJpegQuality.Value;
            }
            _source = source;
            _sourceWidth = source.Width;
            _sourceHeight = source.Height;
            _sourcePath = sourcePath;
            _reusableBytesFormat = reusableBytesFormat;
            _sourceJpegQuality = sourceJpegQuality;
            _sourceBytes = ReadSourceBytes(sourcePath);
            OnPropertyChanged("SourceSizeText");
            string initialWidthText = UsePercentUnits ? OneHundredPercentText : _sourceWidth.ToString(CultureInfo.InvariantCulture);
            string initialHeightText = UsePercentUnits ? OneHundredPercentText : _sourceHeight.ToString(CultureInfo.InvariantCulture);
            // The sizes are reset to the full source size in the current unit. Suppression keeps
            // the aspect lock from recalculating either side from the other.
            _suppressReciprocalUpdate = true;
            try
            {
                TargetWidthText = initialWidthText;
                TargetHeightText = initialHeightText;
            }
            finally
            {
                _suppressReciprocalUpdate = false;
            }
            HasSource = true;
            ClearMessage();
            _debounceTimer.Stop();
            RequestPreview();
        }

        private static long? ReadSourceBytes(string sourcePath)
        {
            // With no path there is no file to measure, and any failure to read the length also
            // gives null, so SourceSizeText simply omits the weight.
            if (sourcePath == null)
            {
                return null;
            }
            try
            {
                return new FileInfo(sourcePath).Length;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void DebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per pause instead of repeating.
            _debounceTimer.Stop();
            RequestPreview();
        }

        private void RestartDebounce()
        {
            // Stop followed by Start restarts the full interval, so steady edits delay the preview
            // until 150 ms after the last one.
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        private void RequestPreview()
        {
            if (_source == null)
            {
                return;
            }
            int parsedWidth;
            int parsedHeight;
            if (!int.TryParse(TargetWidthText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedWidth))
            {
                // An unparseable side shows the validation note marked as this class's own, so the
                // next valid request clears it. No request is sent and IsBusy is left unchanged.
                SetNote(Strings.InvalidSizeInput, true);
                return;
            }
            if (!int.TryParse(TargetHeightText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedHeight))
            {
                SetNote(Strings.InvalidSizeInput, true);
                return;
            }
            int targetWidth;
            int targetHeight;
            if (UsePercentUnits)
            {
                // Positive percent sizes are clamped to at least 1 px. For example, 1 % of a 50 px
                // side rounds to 1. Zero or less, like pixel input, is passed through, and
                // ResizeRequest's range check rejects it when it is out of range.
                targetWidth = parsedWidth > 0 ? Math.Max(1, (int)Math.Round(parsedWidth / 100.0 * _sourceWidth)) : parsedWidth;
                targetHeight = parsedHeight > 0 ? Math.Max(1, (int)Math.Round(parsedHeight / 100.0 * _sourceHeight)) : parsedHeight;
            }
            else
            {
                // Pixel input is passed on exactly as typed; range checks happen when the
                // ResizeRequest is built.
                targetWidth = parsedWidth;
                targetHeight = parsedHeight;
            }
            ResizeRequest request;
            try
            {
                // The ResizeRequest constructor checks the ranges. A rejected size shows the same
                // note as unparseable text.
                request = new ResizeRequest(targetWidth, targetHeight, SelectedMode, CornerRadiusPixels, ResolveBackgroundColor());
            }
            catch (ArgumentOutOfRangeException)
            {
                SetNote(Strings.InvalidSizeInput, true);
                return;
            }

            // Worked out from the final pixel sizes before sending, so the Ready text already
            // reflects it when the result arrives.
            IsUpscaleWarningVisible = Geometry.IsUpscale(_sourceWidth, _sourceHeight, targetWidth, targetHeight, SelectedMode);
            ClearOwnNoteIfActive();
            IsBusy = true;
            SetStatus(AppStatus.Busy);
            // Reusable bytes are read at the time of the request with the current settings; null
            // means nothing can be reused.
            _pipeline.Request(_source, request, SelectedFormat, JpegQuality, TryReadReusableSourceBytes(targetWidth, targetHeight));
        }

        // Hands the background thread the exact source file bytes only when re-encoding them unchanged is safe: a real
        // file is loaded, the requested format matches the source's own format, and every setting still leaves the
        // image untouched (same dimensions, no corner radius, same JPEG quality, no background fill on a PNG).
        private byte[] TryReadReusableSourceBytes(int targetWidth, int targetHeight)
        {
            // A null _reusableBytesFormat never equals a format, so sources without one never
            // qualify.
            if (_sourcePath == null || _reusableBytesFormat != SelectedFormat)
            {
                return null;
            }
            if (targetWidth != _sourceWidth || targetHeight != _sourceHeight)
            {
                return null;
            }
            if (CornerRadiusPixels != 0.0)
            {
                return null;
            }
            // When the source quality is unknown, the lifted comparison with null is always true,
            // so nothing is reused.
            if (SelectedFormat == OutputFormat.Jpeg && JpegQuality != _sourceJpegQuality)
            {
                return null;
            }
            if (SelectedFormat == OutputFormat.Png && SelectedBackground != BackgroundPreset.Transparent)
            {
                return null;
            }
            try
            {
                return File.ReadAllBytes(_sourcePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sorts keys into three outcomes. Keys with an error title set the Error status with a
        /// title and body. SaveSuccess sets Saved. MultipleFilesDropped and InvalidSizeInput become
        /// a note that is not marked as own, so it stays until another message or ClearMessage. A
        /// null key clears everything, and unknown keys are treated as open errors.
        /// </summary>
        public void ReportMessage(string messageKey)
        {
            if (messageKey == null)
            {
                ClearMessage();
                return;
            }
            string errorTitle = ErrorTitleFor(messageKey);
            if (errorTitle != null)
            {
                // The note is cleared so that StatusText, which prefers a note, shows the error
                // status instead.
                _statusNote = null;
                _ownNoteActive = false;
                ErrorTitle = errorTitle;
                ErrorBody = MessageFor(messageKey);
                SetStatus(AppStatus.Error);
                return;
            }
            if (messageKey == "SaveSuccess")
            {
                _statusNote = null;
                _ownNoteActive = false;
                SetStatus(AppStatus.Saved);
                return;
            }
            SetNote(MessageFor(messageKey), false);
        }

        public void ClearMessage()
        {
            _statusNote = null;
            _ownNoteActive = false;
            // Returns to Ready or Empty depending on whether a source is loaded, which also hides
            // the error panel.
            SetStatus(HasSource ? AppStatus.Ready : AppStatus.Empty);
            OnPropertyChanged("StatusText");
        }

        /// <summary>
        /// The Status setter does nothing when the value is unchanged. This extra notification
        /// still refreshes StatusText, for example after a note was cleared while the status stayed
        /// the same.
        /// </summary>
        private void SetStatus(AppStatus status)
        {
            Status = status;
            OnPropertyChanged("StatusText");
        }

        private void SetNote(string note, bool isOwn)
        {
            _statusNote = note;
            _ownNoteActive = isOwn;
            // A new note replaces an Error status with Ready or Empty, which hides the error panel
            // while the note shows. Clearing a note with null leaves the status unchanged.
            if (note != null && Status == AppStatus.Error)
            {
                Status = HasSource ? AppStatus.Ready : AppStatus.Empty;
            }
            OnPropertyChanged("StatusText");
        }

        private void ClearOwnNoteIfActive()
        {
            // Notes set by ReportMessage are left alone; only validation notes set by this class
            // are removed.
            if (!_ownNoteActive)
            {
                return;
            }
            SetNote(null, false);
        }

        private static string ErrorTitleFor(string messageKey)
        {
            // Null means the key is not an error. Any key not listed, such as FileNotFound or
            // ClipboardEmpty, gets the open-error title.
            switch (messageKey)
            {
                case "MultipleFilesDropped":
                case "InvalidSizeInput":
                case "SaveSuccess":
                    return null;
                case "SaveUnknownError":
                case "SaveDiskFull":
                case "SavePathNotWritable":
                case "SavePathInUse":
                    return Strings.ErrorTitleSave;
                case "PreviewRenderFailed":
                    return Strings.ErrorTitlePreview;
                default:
                    return Strings.ErrorTitleOpen;
            }
        }

        private static string MessageFor(string messageKey)
        {
            // Unknown keys fall back to the generic load error text, matching the open-error title
            // given by ErrorTitleFor.
            switch (messageKey)
            {
                case "FileNotFound":
                    return Strings.FileNotFound;
                case "FileLocked":
                    return Strings.FileLocked;
                case "FileNotImage":
                    return Strings.FileNotImage;
                case "ClipboardEmpty":
                    return Strings.ClipboardEmpty;
                case "FolderDropped":
                    return Strings.FolderDropped;
                case "MultipleFilesDropped":
                    return Strings.MultipleFilesDropped;
                case "DropUnsupported":
                    return Strings.DropUnsupported;
                case "SaveDiskFull":
                    return Strings.SaveDiskFull;
                case "SavePathNotWritable":
                    return Strings.SavePathNotWritable;
                case "SavePathInUse":
                    return Strings.SavePathInUse;
                case "SaveUnknownError":
                    return Strings.SaveUnknownError;
                case "SaveSuccess":
                    return Strings.SaveSuccess;
                case "PreviewRenderFailed":
                    return Strings.PreviewRenderFailed;
                case "InvalidSizeInput":
                    return Strings.InvalidSizeInput;
                default:
                    return Strings.LoadUnknownError;
            }
        }

        private System.Drawing.Color ResolveBackgroundColor()
        {
            // Transparent is the fallback for the Transparent preset and any other value.
            switch (SelectedBackground)
            {
                case BackgroundPreset.White:
                    return System.Drawing.Color.White;
                case BackgroundPreset.Black:
                    return System.Drawing.Color.Black;
                default:
                    return System.Drawing.Color.Transparent;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
