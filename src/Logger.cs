/*
 * Wraps one shared TraceSource in static helpers, where each Log method only chooses an event
 * level and hands the message to the private Log. Log checks the switch, formats the message with
 * the invariant culture and writes it. The ShouldLog properties expose the same switch test, so
 * callers can skip building expensive arguments when a level is disabled. The source starts at Off
 * unless application configuration sets its switch, so by default nothing is written.
 */
using System.Diagnostics;
using System.Globalization;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// This logger internal class is based on TraceSource and is a wrapper for TraceSource.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// The _traceSource variable is set to refer to the TraceSource named DswsApi.TraceSource, 
        /// whose values are specified in the configuration file. If there is no configuration file or the values are
        /// missing from the configuration file, they are set to the default values. In this case they are initialized
        /// off level.
        /// </summary>
        internal static TraceSource _traceSource = new TraceSource("DswsApi.TraceSource", SourceLevels.Off);

        /// <summary>
        /// This method is used for logging error messages.
        /// </summary>
        /// <param name="format">format</param>
        /// <param name="args">args</param>
        public static void LogError(string format, params object[] args)
        {
            // Error is the most severe level these helpers write, so it passes for any switch
            // level except Off (and Critical).
            Log(TraceEventType.Error, format, args);
        }

        /// <summary>
        /// This method is used for logging warning messages.
        /// </summary>
        /// <param name="format">format</param>
        /// <param name="args">args</param>
        public static void LogWarning(string format, params object[] args)
        {
            Log(TraceEventType.Warning, format, args);
        }

        /// <summary>
        /// This method is used for logging information messages.
        /// </summary>
        /// <param name="format">format</param>
        /// <param name="args">args</param>
        public static void LogInfo(string format, params object[] args)
        {
            Log(TraceEventType.Information, format, args);
        }

        /// <summary>
        /// This method is used for logging verbose messages, 
        /// i.e. the messages that contain a lot of data.
        /// </summary>
        /// <param name="format">format</param>
        /// <param name="args">args</param>
        public static void LogVerbose(string format, params object[] args)
        {
            Log(TraceEventType.Verbose, format, args);
        }

        /// <summary>
        /// This method is used for checking whether it's an error message
        /// that needs to be logged
        /// </summary>
        public static bool ShouldLogError
        {
            // ShouldTrace compares the event type against the switch level. For example, with the
            // switch at Warning, ShouldLogError and ShouldLogWarning are true while ShouldLogInfo
            // and ShouldLogVerbose are false, and at the default Off all four are false.
            get { return _traceSource.Switch.ShouldTrace(TraceEventType.Error); }
        }

        /// <summary>
        /// This method is used for checking whether it's a warning message
        /// that needs to be logged
        /// </summary>
        public static bool ShouldLogWarning
        {
            get { return _traceSource.Switch.ShouldTrace(TraceEventType.Warning); }
        }

        /// <summary>
        /// This method is used for checking whether it's an information message
        /// that needs to be logged
        /// </summary>
        public static bool ShouldLogInfo
        {
            get { return _traceSource.Switch.ShouldTrace(TraceEventType.Information); }
        }

        /// <summary>
        /// This method is used for checking whether it's a verbose message
        /// that needs to be logged
        /// </summary>
        public static bool ShouldLogVerbose
        {
            get { return _traceSource.Switch.ShouldTrace(TraceEventType.Verbose); }
        }

        /// <summary>
        /// This is a plain static method, not an IDisposable implementation, so it only runs when
        /// something calls it explicitly.
        /// </summary>
        public static void Dispose()
        {
            // Close flushes and closes the source's listeners.
            _traceSource.Close();
        }

        /// <summary>
        /// Every event is written with id 1, so entries can only be told apart by level and text. A
        /// format string that refers to an index beyond args, such as "{1}" with one argument,
        /// throws FormatException to the caller, but only when the level is enabled.
        /// </summary>
        private static void Log(TraceEventType level, string format, params object[] args)
        {
            // Testing the switch first means formatting costs nothing for disabled levels.
            if (_traceSource.Switch.ShouldTrace(level))
            {
                // Only messages of eventType that has been requested (on configuration level) are logged.

                _traceSource.TraceEvent(level, 1, string.Format(CultureInfo.InvariantCulture, format, args));

                // Flushing after each event pushes the entry through the listeners at once, at the
                // cost of a flush per message.
                _traceSource.Flush();
            }
        }
    }
}
