using System;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// Takes the errors that the library reports.
    /// </summary>
    public interface IMediaControllerLogger
    {
        void LogError(string message, Exception ex, Type type);
    }
}
