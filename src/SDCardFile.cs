namespace Encore.MediaController
{
    /// <summary>
    /// A log file on an SD card and the session ID parsed from its name.
    /// </summary>
    internal class SDCardFile
    {
        public uint FileID { get; set; }

        public string FilePath { get; set; }
    }
}
