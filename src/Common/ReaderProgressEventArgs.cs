using System;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// Reports a reader's progress.
    /// </summary>
    public class ReaderProgressEventArgs : EventArgs
    {
    }
}
