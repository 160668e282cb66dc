using System;
using System.IO;

namespace ImageResizer.App
{
    public static class ImageSaver
    {
        // Win32 error codes carried in the low word of an IOException's HResult.
        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;
        private const int ErrorHandleDiskFull = 39;
        private const int ErrorDiskFull = 112;

        /// <summary>
        /// Writes the encoded result to the path and returns the message key for
        /// MainViewModel.ReportMessage: "SaveSuccess" or the failure key.
        /// </summary>
        public static string Save(byte[] encodedBytes, string path)
        {
            try
            {
                File.WriteAllBytes(path, encodedBytes);
                return "SaveSuccess";
            }
            catch (DirectoryNotFoundException)
            {
                return "SavePathNotWritable";
            }
            catch (UnauthorizedAccessException)
            {
                return "SavePathNotWritable";
            }
            catch (IOException e)
            {
                switch (e.HResult & 0xFFFF)
                {
                    case ErrorDiskFull:
                    case ErrorHandleDiskFull:
                        return "SaveDiskFull";
                    case ErrorSharingViolation:
                    case ErrorLockViolation:
                        return "SavePathInUse";
                    default:
                        return "SaveUnknownError";
                }
            }
            catch (Exception)
            {
                return "SaveUnknownError";
            }
        }
    }
}
