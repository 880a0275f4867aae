/*
 * Shared base for data service clients. It builds token requests from the credentials in
 * DSClient.Options, stores returned tokens, validates data requests and splits request bundles
 * into chunks capped by an item limit. RequestBundleFormatter runs the chunks in order through a
 * caller-supplied callback and joins their responses. When a single-request chunk fails with a
 * ResponseTooLarge error whose SubCode is Lists, it falls back to ExecuteListRequest, which
 * fetches the list's symbols first and then requests them one by one. RequestBundleFormatterAsync
 * splits the bundle up front and lets the caller step through the chunks, and ClientWrapper
 * chooses a SOAP or REST service client from the configured endpoint type.
 */
namespace Zalvizo.DswsApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    
    public abstract class IDSDataServiceBase
    {
        /// <summary>
        /// Computed once per type from the executing assembly's version and sent with every token
        /// request under the __AppId key.
        /// </summary>
        static readonly string _appId = string.Format(".NET API (3.5) V{0}", Assembly.GetExecutingAssembly().GetName().Version);
        
        internal string CurrentTokenValue { get; private set; }
        internal DateTime CurrentTokenExpiry { get; private set; }

        /// <summary>
        /// Credentials are checked first, so a missing UserName or Password throws
        /// ArgumentException before anything is built. The caller's dictionary is changed in place
        /// with Add, so passing a Dictionary that already holds __AppId or Application throws
        /// ArgumentException.
        /// </summary>
        internal DSGetTokenRequest ConstructGetTokenRequest(IDictionary<string, object> requestOptions)
        {
            VerifyGetTokenArguments();
            requestOptions = requestOptions ?? new Dictionary<string, object>();
            requestOptions.Add("__AppId", _appId);
            // Application is sent only when it is configured as a non-empty string.
            if (!string.IsNullOrEmpty(DSClient.Options.Application))
            {
                requestOptions.Add("Application", DSClient.Options.Application);
            }

            return new DSGetTokenRequest()
            {
                UserName = DSClient.Options.UserName,
                Password = DSClient.Options.Password,
                Properties = requestOptions.ToDSStringObjectKVPair()
            };
        }

        internal void ProcessGetTokenResponse(DSGetTokenResponse response)
        {
            // A null response is ignored, which leaves the previously stored token in place.
            if (response != null)
            {
                DSClient.Options.SetCurrentToken(response.TokenValue, response.TokenExpiry);

                // The "s" format writes the expiry in the sortable yyyy-MM-ddTHH:mm:ss pattern.
                Logger.LogInfo("Token updated. Expiry: {0}", response.TokenExpiry.ToString("s"));
            }
        }

        protected void VerifyGetTokenArguments()
        {
            if (string.IsNullOrEmpty(DSClient.Options.UserName))
            {
                throw new ArgumentException("UserName has not been configured", "DSClient.Options.UserName");
            }

            if (string.IsNullOrEmpty(DSClient.Options.Password))
            {
                throw new ArgumentException("Password has not been configured", "DSClient.Options.Password");
            }
        }

        /// <summary>
        /// Only the request and its Instrument are required. DataTypes may be null, and
        /// SplitWholeBundle counts that as one item per instrument.
        /// </summary>
        protected void VerifyRequestArguments(DSDataRequest request)
        {
            if (request == null)
            {
                throw new DSException("Request cannot be null", DSFaultCodes.InvalidArgument.ToString());
            }

            if (request.Instrument == null)
            {
                throw new DSException("Request.Instrument cannot be null", DSFaultCodes.InvalidArgument.ToString());
            }
        }

        /// <summary>
        /// The sequence is enumerated here twice and again later by SplitWholeBundle, so a lazily
        /// built sequence re-runs its source each time.
        /// </summary>
        protected void VerifyRequestsArguments(IEnumerable<DSDataRequest> requests)
        {
            if (requests == null || !requests.Any())
            {
                throw new DSException("Requests cannot be null or empty", DSFaultCodes.InvalidArgument.ToString());
            }

            foreach (var request in requests)
            {
                VerifyRequestArguments(request);
            }
        }

        protected abstract class RequestBundleFormatterBase
        {
            /// <summary>
            /// Packs requests greedily in input order. Each request costs its instrument count
            /// times its data type count, with a null DataTypes list counting as 1. A new chunk
            /// starts whenever adding the request would pass maxItemsInBundle. Example with a limit
            /// of 10: costs 4, 5 and 3 give the chunks [4,5] and [3], while a single request
            /// costing 12 throws.
            /// </summary>
            protected static IEnumerable<DSDataRequest>[] SplitWholeBundle(IEnumerable<DSDataRequest> requests, int maxItemsInBundle)
            {
                // The first chunk exists before the loop, so empty input returns one empty chunk.
                // The capacity argument is only a sizing hint.
                var splittedBundle = new List<List<DSDataRequest>>(new[] { new List<DSDataRequest>(Math.Min(requests.Count(), maxItemsInBundle)) });

                var itemsForCurrentBundle = 0;
                foreach (var request in requests)
                {
                    int requestItemCount = request.Instrument.Value.Length * (request.DataTypes == null ? 1 : request.DataTypes.Count);
                    if (requestItemCount > maxItemsInBundle)
                    {
                        throw new DSException(string.Format("The number of instruments/datatypes inside a single request exceeds the maximum limit '{0}'. Consider splitting the requests into a bundle.", maxItemsInBundle), DSFaultCodes.InvalidArgument.ToString());
                    }

                    if ((itemsForCurrentBundle + requestItemCount) > maxItemsInBundle)
                    {
                        //new
                        splittedBundle.Add(new List<DSDataRequest>());
                        itemsForCurrentBundle = 0;
                    }

                    splittedBundle.Last().Add(request);
                    itemsForCurrentBundle += requestItemCount;
                }

                return splittedBundle.ToArray();
            }

            /// <summary>
            /// Matches only the ResponseTooLarge code with SubCode exactly "Lists". Execute
            /// rethrows every other error.
            /// </summary>
            public static bool IsResponseTooLarge_ListsError(DSException excep)
            {
                return excep.Code == DSFaultCodes.ResponseTooLarge.ToString() && excep.SubCode == "Lists";
            }
        }

        protected sealed class RequestBundleFormatter : RequestBundleFormatterBase
        {
            /// <summary>
            /// Receives one chunk of requests and returns its responses. Execute and
            /// ExecuteListRequest call it once per chunk.
            /// </summary>
            public delegate IEnumerable<DSDataResponse> GetDataCallback(IEnumerable<DSDataRequest> requests);

            private GetDataCallback _callback;
            
            private IEnumerable<DSDataRequest> _requests;
            
            public IEnumerable<DSDataResponse> Responses { get; private set; }

            public RequestBundleFormatter(IEnumerable<DSDataRequest> requests, GetDataCallback callback)
            {
                _requests = requests;
                _callback = callback;
            }

            /// <summary>
            /// Chunks are sent one at a time in order. Any DSException outside the single-request
            /// list case propagates, and the responses already gathered are dropped.
            /// </summary>
            public void Execute()
            {
                var splittedBundle = SplitWholeBundle(_requests,
                    DSClient.Options.Advanced.MaxRequestsInDataBundle);
                var splittedBundleResponsesList = new List<IEnumerable<DSDataResponse>>(splittedBundle.Length);
                foreach (var reqs in splittedBundle)
                {
                    try
                    {
                        var chunkResponses = _callback(reqs);
                        splittedBundleResponsesList.Add(chunkResponses);
                    }
                    catch (DSException excep)
                    {
                        // The fallback applies only when the chunk holds exactly one request, so
                        // the failing list request is known without doubt.
                        if (IsResponseTooLarge_ListsError(excep) && reqs.Count() == 1)
                        {
                            //Note (from svc guys): 
                            //Use of lists can be misleading and not performance-friendly at the service layer. What really takes up space is the
                            //number of symbols requested in a single request. TO exploit this and still request for a list,
                            //you may consider the following steps:
                            //1. send the list request without datatypes
                            
                            var dresp = ExecuteListRequest(reqs.First(), _callback);
                           
                            splittedBundleResponsesList.Add(new[] { dresp });
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                //combine all responses as one
                Responses = splittedBundleResponsesList.SelectMany(x => x);
            }

            /// <summary>
            /// Sends the list request with its data types removed and reads the member symbols from
            /// the first data type of the first response. It then builds one single-symbol request
            /// per member, each carrying the original data types, properties and date. Those
            /// requests are sent in chunks, and the symbol values are merged back into one
            /// response.
            /// </summary>
            public static DSDataResponse ExecuteListRequest(DSDataRequest request, GetDataCallback dataCallback)
            {
                var origDataTypes = request.DataTypes;
                // Changes the caller's request object, and the original DataTypes are restored
                // right after the symbol query.
                request.DataTypes = null;

                var requestsFromListReq = dataCallback(new[] { request }).First().DataTypeValues.First().SymbolValues.Select(x => new DSDataRequest()
                {
                    DataTypes = origDataTypes,
                    Instrument = new DSInstrument(x.Symbol),
                    Properties = request.Properties,
                    Date = request.Date
                });
                // The deferred Select captured origDataTypes, so the projected requests still
                // carry the original list.
                request.DataTypes = origDataTypes;

                // With no member symbols, the result has one empty symbol array per original data
                // type. Dates, names and Tag are left unset.
                if (!requestsFromListReq.Any())
                {
                    //no symbols for the request, return empty datatype values
                    return new DSDataResponse()
                    {
                        DataTypeValues = origDataTypes.Select(x => new DSDataTypeResponseValue() { DataType = x.Value, SymbolValues = new DSSymbolResponseValue[0] }).ToArray()
                    };
                }

                var splittedBundle = SplitWholeBundle(requestsFromListReq, DSClient.Options.Advanced.MaxRequestsInDataBundle);
                List<DSSymbolResponseValue>[] symbolValueResponseList = null;
                DSDataResponse firstResponse = null;
                var symbolKeys = new List<DSStringKVPair>();
                foreach (var requestBundle in splittedBundle)
                {
                    var chunkResponses = dataCallback(requestBundle);
                    // The first response of the first chunk fixes how many data types there are.
                    // It also supplies Dates, DataTypeNames and AdditionalResponses for the merged
                    // result.
                    if (symbolValueResponseList == null)
                    {
                        firstResponse = chunkResponses.First();
                        symbolValueResponseList = Enumerable.Range(0, firstResponse.DataTypeValues.Length).Select(_ => new List<DSSymbolResponseValue>()).ToArray();
                    }
                    foreach (var chunkResponse in chunkResponses)
                    {
                        // Symbol values are merged by data type position, so every chunk response
                        // must list data types in the first response's order. Example: two
                        // responses with data types [A,B] holding 3 and 2 symbols give A and B
                        // lists of 5 symbols each.
                        for (int i = 0; i < chunkResponse.DataTypeValues.Length; i++)
                        {
                            symbolValueResponseList[i].AddRange(chunkResponse.DataTypeValues[i].SymbolValues);
                        }
                        symbolKeys.AddRange(chunkResponse.SymbolNames ?? new DSStringKVPair[0]);
                    }
                }

                // Tag comes from the original list request, because the per-symbol requests were
                // built without one.
                return new DSDataResponse()
                {
                    Dates = firstResponse.Dates,
                    DataTypeNames = firstResponse.DataTypeNames,
                    AdditionalResponses = firstResponse.AdditionalResponses,
                    SymbolNames = symbolKeys.ToArray(),
                    DataTypeValues = firstResponse.DataTypeValues.Select((x, idx) => new DSDataTypeResponseValue()
                    {
                        DataType = x.DataType,
                        SymbolValues = symbolValueResponseList[idx].ToArray()
                    }).ToArray(),
                    Tag = request.Tag
                };
            }
        }

        protected sealed class RequestBundleFormatterAsync : RequestBundleFormatterBase
        {
            private readonly IEnumerable<DSDataRequest>[] _splittedBundleRequests;
            /// <summary>
            /// One slot per chunk, filled by SetCurrentResponse at the current index.
            /// </summary>
            private readonly IEnumerable<DSDataResponse>[] _splittedBundleResponses;
            /// <summary>
            /// Starts at 0 and only moves forward through MoveNext.
            /// </summary>
            private int _currReqIndex;

            public RequestBundleFormatterAsync(IEnumerable<DSDataRequest> requests)
            {
                _splittedBundleRequests = SplitWholeBundle(requests, DSClient.Options.Advanced.MaxRequestsInDataBundle);
                _splittedBundleResponses = new IEnumerable<DSDataResponse>[_splittedBundleRequests.Length];
                _currReqIndex = 0;
            }

            /// <summary>
            /// Does not advance the position, so SetCurrentResponse must be called for this chunk
            /// before MoveNext.
            /// </summary>
            public IEnumerable<DSDataRequest> GetCurrentRequest()
            {
                return _splittedBundleRequests.ElementAt(_currReqIndex);
            }

            public void SetCurrentResponse(IEnumerable<DSDataResponse> response)
            {
                _splittedBundleResponses[_currReqIndex] = response;
            }

            /// <summary>
            /// Every slot must have been set first, because a null slot makes SelectMany throw when
            /// the result is enumerated.
            /// </summary>
            public IEnumerable<DSDataResponse> GetAllResponses()
            {
                return _splittedBundleResponses.SelectMany(x => x);
            }

            public bool MoveNext()
            {   // -1 so that it won't overflow and will always return false on the 2nd last call
                // With three chunks, MoveNext returns true twice, moving the index to 1 and then
                // 2. Every later call returns false and leaves the index on the last chunk.
                if (_currReqIndex == _splittedBundleRequests.Count() - 1)
                {
                    return false;
                }
                _currReqIndex++;
                return true;
            }
        }

        internal sealed class ClientWrapper : IDisposable
        {
            public IDSServiceClient DSServiceClient { get { return _svcImpl; } }

            private IDSServiceClient _svcImpl;

            /// <summary>
            /// Default is treated as SOAP, and every other endpoint type gets the REST client.
            /// </summary>
            public static ClientWrapper Create()
            {
                return new ClientWrapper()
                {
                    _svcImpl = DSClient.Options.EndPointType == DSEndPointTypes.Soap || DSClient.Options.EndPointType == DSEndPointTypes.Default ?
                                    (IDSServiceClient)DSServiceClient_Soap.Create() :
                                    (IDSServiceClient)DSServiceClient_Rest.Create()
                };
            }

            /// <summary>
            /// The wrapper owns the created client and disposes it when present.
            /// </summary>
            public void Dispose()
            {
                if (_svcImpl != null)
                {
                    _svcImpl.Dispose();
                }
            }
        }
    }
}
