namespace ImageResizer.App
{
    /// <summary>
    /// The state behind the status line. Empty comes first, so a new view model shows the empty
    /// text.
    /// </summary>
    public enum AppStatus { Empty, Ready, Busy, Saved, Error }
}
