using System;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// Names the reader whose card came or went.
    /// </summary>
    public class ReaderEventArgs : EventArgs
    {
        public ReaderEventArgs(string readerName)
        {
            ReaderName = readerName;
        }

        public string ReaderName { get; private set; }
    }
}
