using System;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// The result of an asynchronous log read.
    /// </summary>
    public class ReadDoneEventArgs : EventArgs
    {
        public ReadDoneEventArgs(string readerName)
        {
            ReaderName = readerName;
        }

        /// <summary>
        /// The reader that was read; empty when it was removed during the read.
        /// </summary>
        public string ReaderName { get; private set; }

        public LogContainer LogData { get; set; }

        public MediaControllerStatus ReadStatus { get; set; }
    }
}
