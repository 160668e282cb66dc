namespace ImageResizer.App
{
    /// <summary>
    /// The outcome of one preview render: the encoded output, which the window shows and Save
    /// writes, and its pixel size.
    /// </summary>
    public sealed class PreviewResult
    {
        public int Width { get; }
        public int Height { get; }
        public byte[] EncodedBytes { get; }

        /// <summary>
        /// The encoded size in bytes.
        /// </summary>
        public long Bytes => EncodedBytes.LongLength;

        public PreviewResult(int width, int height, byte[] encodedBytes)
        {
            Width = width;
            Height = height;
            EncodedBytes = encodedBytes;
        }
    }
}
