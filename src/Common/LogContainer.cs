namespace Encore.MediaController.Common
{
    /// <summary>
    /// The packets read from a card for one log type, and the reader they came from.
    /// </summary>
    public class LogContainer
    {
        /// <summary>
        /// The ID of the reader that read the log; 0 for a log read from a folder on disk.
        /// </summary>
        public int MediaID { get; set; }

        /// <summary>
        /// The log type that was read.
        /// </summary>
        public MediaControllerLogType LogType { get; set; }

        /// <summary>
        /// The packets, one after another.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
