namespace Silverlight5_Speex.Audio
{
    /// <summary>
    /// One recording: a row of the RecordedFiles grid.
    /// </summary>
    public class FileItem
    {
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public string FileDuration { get; set; }
    }
}
