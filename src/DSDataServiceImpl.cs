/*
 * Carries out the synchronous data-service calls through one shared instance. Each call opens its
 * own ClientWrapper in a using block and converts option dictionaries to and from the wire's
 * key-value arrays. When ProfileLevel is above zero, it adds the elapsed time to the returned
 * options under DswsApi.TimeTaken. GetData and GetDataBundle first run EnsureTokenAvailable, which
 * logs on under the lock shared with DSClient when the stored token is missing or expired. GetData
 * retries an oversized list request as bundles, and GetDataBundle always sends its requests
 * through the bundle formatter, which calls back once per server call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// DSDataServiceImpl
    /// </summary>
    internal sealed class DSDataServiceImpl : IDSDataService
    {
        /// <summary>
        /// Instance
        /// </summary>
        internal static DSDataServiceImpl Instance
        {
            // The instance comes from a static field initializer, and the private constructor
            // stops any other instance from being made.
            get { return _instance; }
        }

        /// <summary>
        /// private static readonly instance
        /// </summary>
        static readonly DSDataServiceImpl _instance = new DSDataServiceImpl();

        /// <summary>
        /// Creates instance of DSDataServiceImpl
        /// </summary>
        private DSDataServiceImpl()
        {
        }

        #region IDSDataService Members

        /// <summary>
        /// PingImpl
        /// </summary>
        /// <param name="requestOptions"></param>
        /// <returns></returns>
        protected override IDictionary<string, object> PingImpl(IDictionary<string, object> requestOptions)
        {
            // Profile.
            var profileUtil = ProfileUtil.Begin(DSClient.Options.Advanced.ProfileLevel > 0);

            // Make service call.
            IDictionary<string, object> responseOptions;
            // The wrapper is disposed as soon as the call returns, so the profiling step below
            // measures the call together with the connection setup.
            using (IDSDataServiceBase.ClientWrapper svc = IDSDataServiceBase.ClientWrapper.Create())
            {
                // Null request options are sent as null rather than as an empty array; the reply's
                // key-value array is turned back into a dictionary.
                responseOptions = svc.DSServiceClient.Ping(
                    requestOptions != null ? requestOptions.ToDSStringObjectKVPair() : null).FromDSStringObjectKVPair();
            }

            // Profile.
            if (profileUtil.End())
            {
                // The result of SafeAddOption is assigned back, so the timing entry appears only
                // in the dictionary it returns. This happens only when End reports true for a
                // profiler started with ProfileLevel above zero.
                responseOptions = responseOptions.SafeAddOption("DswsApi.TimeTaken", profileUtil.Elapsed);
                Logger.LogInfo("PingImpl time '{0}'", profileUtil.Elapsed);
            }

            return responseOptions;
        }

        /// <summary>
        /// LogonImpl
        /// </summary>
        /// <param name="requestOptions"></param>
        /// <returns></returns>
        protected override IDictionary<string, object> LogonImpl(IDictionary<string, object> requestOptions)
        {
            // Profile.
            var profileUtil = ProfileUtil.Begin(DSClient.Options.Advanced.ProfileLevel > 0);

            // Construct logon request.
            var tokenRequest = ConstructGetTokenRequest(requestOptions);
            
            // Make service call.
            DSGetTokenResponse tokenResponse;
            // GetToken uses a fresh wrapper, like every other call here. The token it returns is
            // handed to ProcessGetTokenResponse before the response properties are converted for
            // the caller.
            using (IDSDataServiceBase.ClientWrapper svc = IDSDataServiceBase.ClientWrapper.Create())
            {
                tokenResponse = svc.DSServiceClient.GetToken(tokenRequest);
            }

            // Verify response and update state.
            ProcessGetTokenResponse(tokenResponse);

            // Prepare response options.
            var responseOptions = tokenResponse.Properties.FromDSStringObjectKVPair();

            // Profile.
            if (profileUtil.End())
            {
                responseOptions = responseOptions.SafeAddOption("DswsApi.TimeTaken", profileUtil.Elapsed);
                Logger.LogInfo("LogonImpl time '{0}'", profileUtil.Elapsed);
            }

            return responseOptions;
        }

        /// <summary>
        /// GetDataImpl
        /// </summary>
        /// <param name="request"></param>
        /// <param name="requestOptions"></param>
        /// <param name="responseOptions"></param>
        /// <returns></returns>
        protected override DSDataResponse GetDataImpl(DSDataRequest request, IDictionary<string, object> requestOptions, 
            out IDictionary<string, object> responseOptions)
        {
            // Verify request args.
            VerifyRequestArguments(request);

            // Argument checks run before this try, so their exceptions skip the error logging in
            // the outer catch.
            try
            {
                // Profile.
                var profileUtil = ProfileUtil.Begin(DSClient.Options.Advanced.ProfileLevel > 0);

                // Ensure that a token is available.
                EnsureTokenAvailable();

                // Construct request.
                var getDataRequest = new DSGetDataRequest
                {
                    TokenValue = DSClient.Options.CurrentTokenValue,
                    DataRequest = request,
                    Properties = requestOptions.ToDSStringObjectKVPair()
                };

                // Call server.
                DSDataResponse response;
                // Only DSException is handled here. Any other exception reaches the outer catch
                // directly.
                try
                {
                    using (IDSDataServiceBase.ClientWrapper svc = IDSDataServiceBase.ClientWrapper.Create())
                    {
                        DSGetDataResponse dataResponse = svc.DSServiceClient.GetData(getDataRequest);
                        responseOptions = dataResponse.Properties.FromDSStringObjectKVPair();
                        // responseOptions is assigned only on success. On the fallback path it is
                        // set from the bundle replies instead.
                        response = dataResponse.DataResponse;
                    }
                }
                catch (DSException ex)
                {
                    // When the list-too-large check matches, the same request is handed to
                    // ExecuteListRequest. Its callback sends each batch of formatted requests as
                    // one GetDataBundle call, reusing the token and properties already built for
                    // the single call.
                    if(IDSDataServiceBase.RequestBundleFormatterBase.IsResponseTooLarge_ListsError(ex))
                    {
                        // Wipe out previously captured response options.
                        var responseOptionsList = new List<IDictionary<string,object>>();

                        // Fall back on bundling.
                        response = IDSDataServiceBase.RequestBundleFormatter.ExecuteListRequest(request,
                            (formattedRequests) => {
                                using (IDSDataServiceBase.ClientWrapper svc = IDSDataServiceBase.ClientWrapper.Create())
                                {
                                    var bundleResponse = svc.DSServiceClient.GetDataBundle(new DSGetDataBundleRequest
                                    {
                                        DataRequests = formattedRequests.ToArray(),
                                        TokenValue = getDataRequest.TokenValue,
                                        Properties = getDataRequest.Properties
                                    });

                                    // Capture the response options.
                                    responseOptionsList.Add(bundleResponse.Properties.FromDSStringObjectKVPair());

                                    // Return response.
                                    return bundleResponse.DataResponses;
                                }
                            });

                        // Pick the last one.
                        responseOptions = responseOptionsList.Last();
                    }
                    else
                    {
                        // The bare throw keeps the original stack trace; the outer catch then logs
                        // the exception and throws it again.
                        throw;
                    }
                }

                // Profile.
                if (profileUtil.End())
                {
                    // On the fallback path, these are the options from the last bundle call. If no
                    // batch was sent, Last throws InvalidOperationException before this point.
                    responseOptions = responseOptions.SafeAddOption("DswsApi.TimeTaken", profileUtil.Elapsed);
                    Logger.LogInfo("GetDataImpl time '{0}'", profileUtil.Elapsed);
                }

                return response;
            }
            catch (Exception ex)
            {
                // The check skips building the exception text when error logging is off.
                if(Logger.ShouldLogError)
                {
                    Logger.LogError("GetDataImpl error {0}", ex.ToString());
                }
                throw;
            }
        }

        /// <summary>
        /// GetDataBundleImpl
        /// </summary>
        /// <param name="requests"></param>
        /// <param name="requestOptions"></param>
        /// <param name="responseOptions"></param>
        /// <returns></returns>
        protected override IEnumerable<DSDataResponse> GetDataBundleImpl(
            IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, out IDictionary<string, object> responseOptions)
        {
            // Verify request args.
            VerifyRequestsArguments(requests);

            // Error handling matches GetDataImpl: the argument check stays outside the try, and
            // any failure inside is logged and rethrown unchanged.
            try
            {
                // Profile.
                var profileUtil = ProfileUtil.Begin(DSClient.Options.Advanced.ProfileLevel > 0);

                // Ensure that a token is available.
                EnsureTokenAvailable();

                // Prepare response options.
                List<IDictionary<string, object>> responseOptionList = new List<IDictionary<string, object>>();

                // Construct the request.
                DSGetDataBundleRequest dataRequest = new DSGetDataBundleRequest
                {
                    TokenValue = DSClient.Options.CurrentTokenValue,
                    Properties = requestOptions.ToDSStringObjectKVPair()
                };

                // Delegate to the bundle formatter, specify callback.
                var bundleFormatter = new IDSDataServiceBase.RequestBundleFormatter(requests,
                    (formattedRequests) => {
                        // A single request object is reused for every batch. Only DataRequests is
                        // replaced before each call, while the token and properties stay the same.
                        dataRequest.DataRequests = formattedRequests.ToArray();
                        using (IDSDataServiceBase.ClientWrapper svc = IDSDataServiceBase.ClientWrapper.Create())
                        {
                            DSGetDataBundleResponse response = svc.DSServiceClient.GetDataBundle(dataRequest);
                            // One options dictionary is added per batch. The first entry, from the
                            // first server call, becomes responseOptions, and First throws if no
                            // batch was sent.
                            responseOptionList.Add(response.Properties.FromDSStringObjectKVPair());
                            return response.DataResponses;
                        }
                    });

                // Invoke.
                bundleFormatter.Execute();
                
                // Prepare response options.
                responseOptions = responseOptionList.First();

                // Profile.
                if (profileUtil.End())
                {
                    responseOptions = responseOptions.SafeAddOption("DswsApi.TimeTaken", profileUtil.Elapsed);
                    // requests.Count() enumerates the input again, and this happens only when
                    // profiling is on.
                    Logger.LogInfo("GetDataBundleImpl time '{0}' ({1} requests)", profileUtil.Elapsed, requests.Count());
                }

                // The formatter gathers the responses from all the batch callbacks.
                return bundleFormatter.Responses;
            }
            catch (Exception ex)
            {
                if (Logger.ShouldLogError)
                {
                    // The full exception text, including the stack trace, is logged only when
                    // error logging is enabled.
                    Logger.LogError("GetDataBundleImpl error {0}", ex.ToString());
                }
                throw;
            }
        }

        /// <summary>
        /// Ensures that a token is available.
        /// </summary>
        private void EnsureTokenAvailable()
        {
            // Logon if needbe.
            if (string.IsNullOrEmpty(DSClient.Options.CurrentTokenValue) ||
                DSClient.Options.CurrentTokenExpiry <= DateTime.UtcNow)
            {
                // With DonotAutoLogon set, the method returns without logging on. The caller then
                // sends whatever token value is stored, which may be null or expired.
                if (DSClient.Options.Advanced.DonotAutoLogon)
                {
                    return;
                }
                else
                {
                    // Ensure logon parameters.
                    VerifyGetTokenArguments();

                    // Enter lock.
                    lock (DSClient._lockObject)
                    {
                        // Recheck in lock.
                        if (string.IsNullOrEmpty(DSClient.Options.CurrentTokenValue) ||
                            DSClient.Options.CurrentTokenExpiry <= DateTime.UtcNow)
                        {
                            // Clear out the token, will call Logon, which will set stuff.
                            DSClient.Options.SetCurrentToken(null, DateTime.MinValue);
                            // The check is repeated inside the lock because another thread may
                            // have logged on while this one waited. An expiry equal to the current
                            // UTC time already counts as expired, since the test uses <=.
                            Logon();
                        }
                    }
                }
            }
        }

        #endregion
    }
}
