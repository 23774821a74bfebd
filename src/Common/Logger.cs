/*
 * Keeps one shared logger that writes each error as a single Trace error line of the form
 * "TypeName: message". The exception is appended when one is given, and the source is empty when
 * type is null.
 */
using System;
using System.Diagnostics;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// The shared log: it writes each error as one line through System.Diagnostics.Trace.
    /// </summary>
    public class Logger : IMediaControllerLogger
    {
        private static readonly Logger _log = new Logger();

        private Logger()
        { }

        public static Logger Log
        {
            get { return _log; }
        }

        public void LogError(string message, Exception ex, Type type)
        {
            string source = (type == null) ? string.Empty : type.Name;
            string line = (ex == null)
                ? string.Format("{0}: {1}", source, message)
                : string.Format("{0}: {1} {2}", source, message, ex);
            Trace.TraceError(line);
        }
    }
}
