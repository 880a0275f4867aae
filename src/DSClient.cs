/*
 * Holds one process-wide set of API options and hands out the synchronous and asynchronous
 * data-service singletons. The static constructor fills the options once, from the application's
 * appSettings unless the DswsApi.LoadFromConfig key turns that off, and falls back to built-in
 * defaults if reading or parsing throws. The lock object is internal so that the data service can
 * share it when it logs on. Init and ShutDown take the same lock only to write a log line.
 */
using System;
using System.Linq;

namespace Zalvizo.DswsApi
{
    using System.Collections.Specialized;

    /// <summary>
    /// DSClient.
    /// </summary>
    public static class DSClient
    {
        /// <summary>
        /// _lockObject
        /// </summary>
        internal readonly static object _lockObject;

        /// <summary>
        /// _options
        /// </summary>
        private readonly static DSApiOptions _options;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static DSClient()
        {
            // Init static members.
            _lockObject = new object();
            // The options object is created before the try, so the catch branch always has an
            // instance to fill.
            _options = new DSApiOptions();

            // Initializes default settings.
            try
            {
                // Load from sections, if so requested.
                bool loadFromConfig = System.Configuration.ConfigurationManager.AppSettings["DswsApi.LoadFromConfig"].ParseBool(true);

                // A null collection makes InitApiOptions use the default for every key. If the
                // call throws midway, for example on a ServiceUri value that is not an absolute
                // URI, the catch runs it again with null, and every value it sets goes back to its
                // default.
                InitApiOptions(loadFromConfig ? System.Configuration.ConfigurationManager.AppSettings : null);
            }
            catch (Exception)
            {
                // Do not surface the error.
                InitApiOptions(null);
            }
        }

        /// <summary>
        /// Gets the options for DS API.
        /// </summary>
        public static DSApiOptions Options
        {
            get { return _options; }
        }

        /// <summary>
        /// Init
        /// </summary>
        public static void Init()
        {
            lock (_lockObject)
            {
                // Init only logs the configured endpoint type. Any access to DSClient has already
                // run the static constructor, so the options are filled by this point.
                Logger.LogInfo("DSClient initialized. EP:{0}", _options.EndPointType);
            }
        }

        /// <summary>
        /// ShutDown
        /// </summary>
        public static void ShutDown()
        {
            // Enter lock.
            lock (_lockObject)
            {
                Logger.LogInfo("DSClient shutdown");
            }
        }


        /// <summary>
        /// DataService.
        /// </summary>
        public static IDSDataService DataService
        {
            // Both properties return the single instances created by the implementation classes'
            // static fields, so every caller shares them.
            get { return DSDataServiceImpl.Instance; }
        }

        /// <summary>
        /// DataServiceAsync.
        /// </summary>
        public static IDSDataServiceAsync DataServiceAsync
        {
            get { return DSDataServiceAsyncImpl.Instance; }
        }

        /// <summary>
        /// Initializes dsws.
        /// </summary>
        /// <param name="settings"></param>
        private static void InitApiOptions(NameValueCollection settings)
        {
            // Normalize possible null settings.
            settings = settings ?? new NameValueCollection();
            // NameValueCollection returns null for a missing key, so absent credentials and an
            // absent application name are stored as null.
            _options.UserName = settings["DswsApi.UserName"];
            _options.Password = settings["DswsApi.Password"];
            _options.Application = settings["DswsApi.Application"];
            _options.EndPointType = settings["DswsApi.EndPointType"].ParseEnum<DSEndPointTypes>(DSEndPointTypes.Default);

            // Only compression, the two timeouts, the two size limits and the configuration-name
            // override come from settings. Both HTTPS flags are always true and Proxy is always
            // null. Timeouts default to 13 minutes and the size limits to int.MaxValue.
            _options.EndPointBehavior = 
                new DSEndPointBehavior
                {
                    // Setup defaults.
                    UseCompression = settings["DswsApi.EndPointBehavior.UseCompression"].ParseBool(true),
                    UseHttpsForTokenOperations = true,
                    UseHttpsForAllOperations = true,
                    Proxy = null,
                    ConnectionReceiveTimeout = settings["DswsApi.EndPointBehavior.ConnectionReceiveTimeout"].ParseTimeSpan(TimeSpan.FromMinutes(13.0)),
                    ConnectionSendTimeout = settings["DswsApi.EndPointBehavior.ConnectionSendTimeout"].ParseTimeSpan(TimeSpan.FromMinutes(13.0)),
                    MaximumMessageSize = settings["DswsApi.EndPointBehavior.MaximumMessageSize"].ParseInt(int.MaxValue),
                    MaxItemsInObjectGraph = settings["DswsApi.EndPointBehavior.MaxItemsInObjectGraph"].ParseInt(int.MaxValue),
                    OverriddenEndPointConfigurationName = settings["DswsApi.EndPointBehavior.OverriddenEndPointConfigurationName"],
                };
            // new Uri throws UriFormatException when the ServiceUri setting is not an absolute
            // URI, which sends the static constructor down its defaults path.
            _options.Advanced = new DSAdvancedOptions()
            {
                DonotAutoLogon = settings["DswsApi.Advanced.DonotAutoLogon"].ParseBool(false),
                ServiceUri = new Uri(settings["DswsApi.Advanced.ServiceUri"].ParseString("https://service.example/dswsclient/V1/DSService.svc")),
                MaxRequestsInDataBundle = settings["DswsApi.Advanced.MaxRequestsInDataBundle"].ParseInt(2000),
                ProfileLevel = settings["DswsApi.Advanced.ProfileLevel"].ParseInt(0),
            };

            // Handle service uri host specially.
            var serviceUriHost =  settings["DswsApi.ServiceUriHost"];
            // ServiceUriHost is written only for a non-empty setting, so otherwise it keeps
            // whatever value DSApiOptions starts with.
            if(!String.IsNullOrEmpty(serviceUriHost))
            {
                _options.ServiceUriHost = serviceUriHost;
            }
        }
    }
}
