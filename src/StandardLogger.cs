/*
 * Hands out one shared logger through GetInstance and passes each error report on to Logger.Log;
 * any exception thrown while logging is caught and dropped, so LogError itself never throws.
 */
using System;
using Encore.MediaController.Common;

namespace Encore.MediaController
{
    /// <summary>
    /// LEGACY
    /// </summary>
    public class StandardLogger : IMediaControllerLogger
    {
        static readonly IMediaControllerLogger _instance = new StandardLogger();

        /// <summary>
        /// Private, so the static field holds the only instance.
        /// </summary>
        private StandardLogger()
        { }

        public static IMediaControllerLogger GetInstance() { return _instance; }

        #region IMediaControllerLogger Members
        public void LogError(string message, Exception ex, Type type)
        {
            try 
            {
                Logger.Log.LogError(message, ex, type);
            }
            catch { }
        }
        #endregion
    }
}
