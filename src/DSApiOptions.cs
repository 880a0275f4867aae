using System;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// Zalvizo services options.
    /// </summary>
    public class DSApiOptions
    {
        /// <summary>
        /// Zalvizo login name
        /// </summary>
        public string UserName
        {
            get;
            set;
        }
        /// <summary>
        /// Zalvizo login password
        /// </summary>
        public string Password
        {
            get;
            set;
        }
        /// <summary>
        /// Application identification
        /// </summary>
        public string Application
        {
            get;
            set;
        }

        /// <summary>
        /// End-point/host to which the requests are sent. By default the DSWS production service end-point is used.
        /// </summary>
        public DSEndPointTypes EndPointType
        {
            get;
            set;
        }

        /// <summary>
        /// Service Uri host name to be used (to override configured in client config)
        /// </summary>
        public string ServiceUriHost
        {
            get { return Advanced.ServiceUri.Host; }
            set
            {
                UriBuilder builder = new UriBuilder(Advanced.ServiceUri);
                builder.Host = value;
                Advanced.ServiceUri = builder.Uri;
            }
        }

        /// <summary>
        /// End-point service behavior options
        /// </summary>
        public DSEndPointBehavior EndPointBehavior
        {
            get;
            internal set;
        }

        /// <summary>
        /// Advanced options
        /// </summary>
        public DSAdvancedOptions Advanced
        {
            get;
            internal set;
        }

        /// <summary>
        /// Current (internal) token value
        /// </summary>
        public string CurrentTokenValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Current (internal) token expiry
        /// </summary>
        internal DateTime CurrentTokenExpiry
        {
            get;
            private set;
        }

        internal DSApiOptions()
        {
        }

        internal void SetCurrentToken(string tokenValue, DateTime tokenExpiry)
        {
            CurrentTokenValue = tokenValue;
            CurrentTokenExpiry = tokenExpiry;
        }
    }
}
