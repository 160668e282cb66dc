/*
 * Connects the window's open, paste, drop, save, clear and about commands to MainViewModel, which
 * is the data context. Every load path ends in ShowLoaded. ShowLoaded either reports the loader's
 * error key or swaps in the new bitmap and hands the old one to RetirePreviousSource after
 * SetSource. Settings are read into the view model once in the constructor and written back from
 * the same six properties when the window closes.
 */
using System;
using System.Windows;
using ImageResizer.Core;
using Microsoft.Win32;

namespace ImageResizer.App
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new MainViewModel();
        /// <summary>
        /// The bitmap the view model renders from. The window keeps it only to hand it to
        /// RetirePreviousSource when it is replaced or cleared.
        /// </summary>
        private System.Drawing.Bitmap _shownSource;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;

            // Each of the six values set here is saved back in OnClosed, so a new setting needs a
            // line in both places.
            var settings = AppSettings.Load();
            _viewModel.SelectedFormat = settings.Format;
            _viewModel.JpegQuality = settings.JpegQuality;
            _viewModel.SelectedMode = settings.Mode;
            _viewModel.CornerRadiusPixels = settings.CornerRadiusPixels;
            _viewModel.UsePercentUnits = settings.UsePercentUnits;
            _viewModel.AspectLockEnabled = settings.AspectLockEnabled;
        }

        protected override void OnClosed(EventArgs e)
        {
            new AppSettings
            {
                Format = _viewModel.SelectedFormat,
                JpegQuality = _viewModel.JpegQuality,
                Mode = _viewModel.SelectedMode,
                CornerRadiusPixels = _viewModel.CornerRadiusPixels,
                UsePercentUnits = _viewModel.UsePercentUnits,
                AspectLockEnabled = _viewModel.AspectLockEnabled,
            }.Save();
            base.OnClosed(e);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // The filter offers the usual raster extensions and an all-files entry. What actually
            // loads is decided by ImageLoader, whose error key ShowLoaded reports.
            var dialog = new OpenFileDialog
            {
                Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|Все файлы|*.*",
            };
            // ShowDialog returns a nullable bool, and a cancelled or closed dialog does not give
            // true, so nothing is loaded.
            if (dialog.ShowDialog(this) == true)
            {
                ShowLoaded(ImageLoader.FromFile(dialog.FileName));
            }
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            ShowLoaded(ImageLoader.FromClipboard());
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            ShowLoaded(ImageLoader.FromDrop(e.Data));
        }

        private void ShowLoaded(LoadResult loaded)
        {
            // A load with no image leaves the current source and _shownSource untouched and only
            // reports the key.
            if (loaded.Image == null)
            {
                _viewModel.ReportMessage(loaded.ErrorKey);
                return;
            }
            // The old bitmap is taken before the swap and retired only after SetSource has the new
            // one, so it is never retired while still the view model's source.
            var previous = _shownSource;
            _shownSource = loaded.Image;
            _viewModel.SetSource(loaded.Image, loaded.SourcePath, loaded.SourceFormat,
                                 loaded.ReusableBytesFormat, loaded.SourceJpegQuality);
            _viewModel.RetirePreviousSource(previous);
            // SetSource clears messages, so an info key such as MultipleFilesDropped is shown
            // after it.
            if (loaded.ErrorKey != null)
            {
                _viewModel.ReportMessage(loaded.ErrorKey);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The dialog offers only the selected format's extension, since the bytes written are
            // LatestResult's already encoded output, not a re-encode chosen by file name.
            bool jpeg = _viewModel.SelectedFormat == OutputFormat.Jpeg;
            var dialog = new SaveFileDialog
            {
                DefaultExt = jpeg ? ".jpg" : ".png",
                Filter = jpeg ? "JPEG|*.jpg;*.jpeg" : "PNG|*.png",
            };
            if (dialog.ShowDialog(this) == true)
            {
                // ImageSaver turns every write failure into a message key, so this line reports
                // success and failure alike.
                _viewModel.ReportMessage(ImageSaver.Save(_viewModel.LatestResult.EncodedBytes, dialog.FileName));
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Same order as ShowLoaded: the view model drops its source first, then the old bitmap
            // is retired.
            var previous = _shownSource;
            _shownSource = null;
            _viewModel.ClearSource();
            _viewModel.RetirePreviousSource(previous);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }
    }
}
