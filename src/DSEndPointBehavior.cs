using System;
using System.Net;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// Zalvizo end-point service behavior.
    /// </summary>
    public class DSEndPointBehavior
    {
        /// <summary>
        /// Indicates that the request messages may be compressed
        /// </summary>
        public bool UseCompression { get; set; }

        /// <summary>
        /// Indicates whether secure socket layer (SSL) should be used for all operations
        /// </summary>
        public bool UseHttpsForAllOperations { get; set; }
        /// <summary>
        /// Indicates whether secure socket layer (SSL) should be used for token operations (Get/Logon/Logoff)
        /// </summary>
        public bool UseHttpsForTokenOperations { get; set; }

        /// <summary>
        /// Web proxy
        /// </summary>
        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of items in an object graph to serialize.
        /// </summary>
        public int MaxItemsInObjectGraph { get; set; }

        /// <summary>
        /// Maximum allowed message size
        /// </summary>
        public int MaximumMessageSize { get; set; }

        /// <summary>
        /// Send timeout 
        /// </summary>
        public TimeSpan ConnectionSendTimeout { get; set; }
        /// <summary>
        /// Receive timeout.
        /// </summary>
        public TimeSpan ConnectionReceiveTimeout { get; set; }

        /// <summary>
        /// Custom options. To set a specific binding configuration for service endpoint
        /// </summary>
        public string OverriddenEndPointConfigurationName { get; set; }


        internal DSEndPointBehavior()
        {
        }
    }
}
