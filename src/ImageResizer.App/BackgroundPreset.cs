namespace ImageResizer.App
{
    /// <summary>
    /// Canvas colours offered for Fit margins and JPEG output. Transparent comes first, as the
    /// default and the fallback.
    /// </summary>
    public enum BackgroundPreset { Transparent, White, Black }
}
