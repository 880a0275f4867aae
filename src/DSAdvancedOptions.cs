using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;


namespace Zalvizo.DswsApi
{
    /// <summary>
    /// Zalvizo advanced options.
    /// <remarks>
    /// Use with care. These options are intended for quick/simple debug purposes
    /// They may be removed in future version.
    /// </remarks>
    /// </summary>
    public class DSAdvancedOptions
    {
        /// <summary>
        /// Indicates whether the client will attempt to automatically login when a Get...(...) request is made without a proper token.
        /// For example when the client is created through CreateDSClient (i.e. there is currently no token available) and then GetData(....) is called.
        /// </summary>
        public bool DonotAutoLogon { get; set; }

        /// <summary>
        /// Service URI to be used (to override configured in client config)
        /// </summary>
        public Uri ServiceUri { get; set; }

        /// <summary>
        /// Profile level
        /// </summary>
        public int ProfileLevel { get; set; }

        /// <summary>
        /// The maximum allowed data requests per data bundle
        /// </summary>
        public int MaxRequestsInDataBundle { get; set; }

        /// <summary>
        /// Enables the writing of additional traces to the provided trace-listeners
        /// and sets the level-of-tracing.
        /// </summary>
        /// <param name="traceLevel">Trace level</param>
        /// <param name="listeners">Listeners. If omitted no new-listeners will be added (existing listeners are not modified by this method)</param>
        public void ConfigureTracing(SourceLevels traceLevel, params TraceListener[] listeners)
        {
            Logger._traceSource.Switch.Level = traceLevel;
            if (listeners != null && listeners.Any())
            {
                Logger._traceSource.Listeners.AddRange(listeners);
            }
        }
    }
}
