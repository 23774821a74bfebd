using System;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// Raised by a reader for a request it cannot serve.
    /// </summary>
    public class MCException : Exception
    {
        public MCException(string message)
            : base(message)
        {
        }
    }
}
