/*
 * Times an operation only when asked: Begin starts a Stopwatch if enabled, End stops it and
 * reports whether timing ran, and Elapsed then reads the measured time.
 */
namespace Zalvizo.DswsApi
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Copies of this struct share the same Stopwatch, so ending one copy stops the timing seen by
    /// all of them.
    /// </summary>
    internal struct ProfileUtil
    {
        private readonly Stopwatch _watch;

        public static ProfileUtil Begin(bool enabled)
        {
            return new ProfileUtil(enabled);
        }

        private ProfileUtil(bool enabled)
        {
            if (enabled)
            {
                _watch = Stopwatch.StartNew();
            }
            else
            {
                _watch = null;
            }
        }

        /// <summary>
        /// Ends this profiling instance.
        /// </summary>
        /// <returns>True if the instance is enabled, false otherwise.</returns>
        public bool End()
        {
            if (_watch != null)
            {
                _watch.Stop();
                return true;
            }
            return false;
        }

        /// <summary>
        /// When the instance was created disabled, the watch is null and this throws
        /// NullReferenceException, so read it only after End returns true.
        /// </summary>
        public TimeSpan Elapsed { get { return _watch.Elapsed; } }
    }
}
