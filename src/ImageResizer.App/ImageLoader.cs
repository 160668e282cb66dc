using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using ImageResizer.Core;

namespace ImageResizer.App
{
    /// <summary>
    /// Result of trying to obtain a source image from a file, the clipboard or a drop.
    /// The image is owned by the caller, who disposes it.
    /// </summary>
    public sealed class LoadResult
    {
        /// <summary>
        /// Image is null exactly when the result is a failure.
        /// </summary>
        public Bitmap Image { get; }
        public string SourcePath { get; }
        /// <summary>
        /// On failure this holds the error key. On success it is an optional info key such as
        /// "MultipleFilesDropped", or null.
        /// </summary>
        public string ErrorKey { get; }

        /// <summary>
        /// Формат исходного файла, сопоставленный с форматом экспорта. У изображения из
        /// буфера обмена (<see cref="ImageLoader.FromClipboard"/>) — null.
        /// </summary>
        public OutputFormat? SourceFormat { get; }

        /// <summary>
        /// Формат, в котором можно повторно использовать исходные байты: JPEG или PNG,
        /// не выправленные по EXIF. Для остальных исходников — null.
        /// </summary>
        public OutputFormat? ReusableBytesFormat { get; }

        /// <summary>
        /// Вывод <see cref="ImageResizer.Core.JpegQuality.Estimate"/>, или null для любого
        /// не-JPEG-исходника.
        /// </summary>
        public int? SourceJpegQuality { get; }

        private LoadResult(Bitmap image, string sourcePath, string errorKey,
                           OutputFormat? sourceFormat, OutputFormat? reusableBytesFormat,
                           int? sourceJpegQuality)
        {
            Image = image;
            SourcePath = sourcePath;
            ErrorKey = errorKey;
            SourceFormat = sourceFormat;
            ReusableBytesFormat = reusableBytesFormat;
            SourceJpegQuality = sourceJpegQuality;
        }

        /// <summary>
        /// The infoKey is stored in ErrorKey, so callers must check Image and not ErrorKey to tell
        /// success from failure.
        /// </summary>
        public static LoadResult Success(Bitmap image, string sourcePath, string infoKey,
                                         OutputFormat? sourceFormat,
                                         OutputFormat? reusableBytesFormat = null,
                                         int? sourceJpegQuality = null)
            => new LoadResult(image, sourcePath, infoKey, sourceFormat, reusableBytesFormat, sourceJpegQuality);

        public static LoadResult Failure(string errorKey)
            => new LoadResult(null, null, errorKey, null, null, null);
    }

    public static class ImageLoader
    {
        public static LoadResult FromFile(string path)
        {
            // Читаем файл целиком в память, чтобы декодер не держал файл открытым.
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (FileNotFoundException)
            {
                return LoadResult.Failure("FileNotFound");
            }
            catch (DirectoryNotFoundException)
            {
                return LoadResult.Failure("FileNotFound");
            }
            catch (UnauthorizedAccessException)
            {
                return LoadResult.Failure("FileLocked");
            }
            catch (IOException)
            {
                return LoadResult.Failure("FileLocked");
            }

            // The bytes are also passed on so the JPEG quality can be estimated from the raw file
            // data.
            using (var ms = new MemoryStream(bytes))
            {
                return DecodeStream(ms, path, "FileNotImage", bytes);
            }
        }

        public static LoadResult FromClipboard()
        {
            if (Clipboard.ContainsImage())
            {
                BitmapSource source = Clipboard.GetImage();
                if (source == null) return LoadResult.Failure("ClipboardEmpty");

                // Render to a PNG buffer and decode that, so clipboard images go through
                // the exact same path as files.
                using (var ms = new MemoryStream())
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(source));
                    encoder.Save(ms);
                    ms.Position = 0;
                    // The PNG path is null, so a clipboard image never gets a source format,
                    // reusable bytes or JPEG quality, even if it came from a JPEG.
                    return DecodeStream(ms, null, "ClipboardEmpty");
                }
            }

            // Files copied in Explorer appear as a drop list and go through the same handling as a
            // drag-and-drop.
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                if (files != null && files.Count > 0)
                {
                    var paths = new string[files.Count];
                    files.CopyTo(paths, 0);
                    return FromPaths(paths);
                }
            }

            return LoadResult.Failure("ClipboardEmpty");
        }

        public static LoadResult FromDrop(IDataObject data)
        {
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop))
            {
                return LoadResult.Failure("DropUnsupported");
            }

            var paths = data.GetData(DataFormats.FileDrop) as string[];
            return FromPaths(paths);
        }

        private static LoadResult FromPaths(string[] paths)
        {
            if (paths == null || paths.Length == 0) return LoadResult.Failure("DropUnsupported");

            string first = paths[0];
            // Only the first entry is checked, so a dropped folder fails even when files follow
            // it.
            if (Directory.Exists(first)) return LoadResult.Failure("FolderDropped");

            LoadResult loaded = FromFile(first);
            // Failures are passed back unchanged. Only a successful load of several files is
            // re-wrapped with the info key.
            if (loaded.Image != null && paths.Length > 1)
            {
                // Only the first file is loaded; the info key tells the user so.
                return LoadResult.Success(loaded.Image, loaded.SourcePath, "MultipleFilesDropped",
                                          loaded.SourceFormat, loaded.ReusableBytesFormat,
                                          loaded.SourceJpegQuality);
            }

            return loaded;
        }

        // 'fileBytes' — исходные байты файла (null для буфера обмена); по ним оценивается
        // качество исходного JPEG.
        private static LoadResult DecodeStream(Stream stream, string sourcePath,
                                               string decodeFailureKey, byte[] fileBytes = null)
        {
            Bitmap decoded;
            try
            {
                // GDI+ reports data that is not an image either as ArgumentException or as
                // ExternalException, so both map to the same failure key.
                decoded = new Bitmap(stream);
            }
            catch (ArgumentException)
            {
                return LoadResult.Failure(decodeFailureKey);
            }
            catch (ExternalException)
            {
                return LoadResult.Failure(decodeFailureKey);
            }

            // RawFormat is read before the decoded bitmap is disposed, because the copy made below
            // does not keep the codec format.
            OutputFormat? sourceFormat = sourcePath != null ? MapRawFormat(decoded.RawFormat) : null;
            bool isJpeg = sourcePath != null && ImageFormat.Jpeg.Equals(decoded.RawFormat);
            bool isPng  = sourcePath != null && ImageFormat.Png.Equals(decoded.RawFormat);

            // Копия, не зависящая от потока, из которого декодирован исходный битмап.
            Bitmap owned;
            try
            {
                // A GDI+ Bitmap built from a stream needs that stream for its whole lifetime, so
                // it is copied before the stream is closed.
                owned = new Bitmap(decoded);
                // The copy keeps no metadata either, so the EXIF orientation that Normalize reads
                // below is carried over to it.
                if (Array.IndexOf(decoded.PropertyIdList, ExifOrientation.OrientationTagId) >= 0)
                {
                    owned.SetPropertyItem(decoded.GetPropertyItem(ExifOrientation.OrientationTagId));
                }
            }
            catch (ExternalException)
            {
                return LoadResult.Failure(decodeFailureKey);
            }
            finally
            {
                decoded.Dispose();
            }

            Bitmap source;
            try
            {
                // Normalize returns either the same instance or a new bitmap, and the reference
                // check below tells the two cases apart.
                source = ExifOrientation.Normalize(owned);
            }
            catch (Exception)
            {
                // Не удалось выправить по EXIF — оставляем исходные пиксели.
                source = owned;
            }

            // After rotation the original bitmap is no longer needed, so only the one handed to
            // the caller stays alive.
            bool normalized = !ReferenceEquals(source, owned);
            if (normalized)
            {
                owned.Dispose();
            }

            // Исходные байты пригодны только для невыправленных JPEG и PNG.
            OutputFormat? reusableBytesFormat = normalized ? null
                                              : (isJpeg ? OutputFormat.Jpeg
                                              : (isPng ? OutputFormat.Png : (OutputFormat?)null));
            // The estimate runs only for JPEG files, and fileBytes is non-null on that path
            // because isJpeg requires a source path.
            int? sourceJpegQuality = isJpeg ? JpegQuality.Estimate(fileBytes) : (int?)null;

            return LoadResult.Success(source, sourcePath, null, sourceFormat,
                                      reusableBytesFormat, sourceJpegQuality);
        }

        /// <summary>
        /// Map a file's primary decoded codec to one of the formats this application
        /// can reproduce. BMP, GIF and TIFF have no export format here and would be saved
        /// as PNG instead, so they resolve to PNG. Unknown formats resolve to null.
        /// </summary>
        private static OutputFormat? MapRawFormat(ImageFormat rawFormat)
        {
            // Equals compares format GUIDs, so a format with a different GUID falls through to
            // null.
            if (rawFormat == null) return null;
            if (rawFormat.Equals(ImageFormat.Jpeg)) return OutputFormat.Jpeg;
            if (rawFormat.Equals(ImageFormat.Png) ||
                rawFormat.Equals(ImageFormat.Bmp) ||
                rawFormat.Equals(ImageFormat.Gif) ||
                rawFormat.Equals(ImageFormat.Tiff))
            {
                return OutputFormat.Png;
            }

            return null;
        }
    }
}
