/*
 * Defines an abstract synchronous client in which every public Ping, Logon, GetData and
 * GetDataBundle method forwards straight to a protected abstract Impl counterpart that a derived
 * class supplies. The overloads without options pass null as requestOptions, so every Impl must
 * accept a null options dictionary. Data overloads without options also drop the responseOptions
 * out value. Logon returns an options dictionary that a caller can reuse on later calls. No state
 * is held at this level. Any ordering between logging on and fetching data is left entirely to the
 * derived implementation.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// This abstract class represents the primary DSWS Service implementation. The class itself and the methods are synchronous
    /// implementations of the DSWS Service. 
    /// </summary>
    public abstract class IDSDataService : IDSDataServiceBase
    {
        /// <summary>
        /// Common implementation for all synchronous Ping calls
        /// </summary>
        /// <param name="requestOptions">Options to be passed to request. E.g. proxy credentials; timeout; output culture/language e.t.c.</param>
        protected abstract IDictionary<string, object> PingImpl(IDictionary<string, object> requestOptions);

        /// <summary>
        /// Common implementation for all synchronous Logon calls.
        /// </summary>
        /// <param name="requestOptions">Options to be passed to request. E.g. proxy credentials; timeout; output culture/language e.t.c.</param>
        /// <returns>Any options that should be passed to successive requests</returns>
        protected abstract IDictionary<string, object> LogonImpl(IDictionary<string, object> requestOptions);

        /// <summary>
        /// Common implementation for all synchronous GetData calls.
        /// </summary>
        /// <param name="request">Data request</param>
        /// <param name="requestOptions">Options to be passed to request. E.g. proxy credentials; timeout; output culture/language e.t.c.</param>
        /// <param name="responseOptions">Options resulting from the request. E.g. compressed response length</param>
        /// <returns>Data response</returns>
        protected abstract DSDataResponse GetDataImpl(DSDataRequest request, IDictionary<string, object> requestOptions, out IDictionary<string, object> responseOptions);

        /// <summary>
        /// Common implementation for all synchronous GetDataBundle calls
        /// </summary>
        /// <remarks>
        /// This is basically the same as calling GetData once on an array of requests, but it also delivers the best possible performance in some circumstances.<para/>  
        /// Responses are returned in the same order as the requests. All requests must be associated with the client.<para/> 
        /// If any of the requests is invalid, data will not be returned for that request and the response will have an instrument of null: 
        /// and errorCode other than SCE.SUCCESS. Errors from one request do not stop othere request from executing. On the other hand, 
        /// if the service throws an exception, the whole request fails.<para/>
        /// This function operates on one request collection at a time. Even if you use the streaming nature of OperationContract, 
        /// you are still limited to processing just one request collection at a time.
        /// </remarks>
        /// <param name="requests">Array of asynchronous requests</param>
        /// <param name="requestOptions">Options to be passed to request. E.g. proxy credentials; timeout; output culture/language e.t.c.</param>
        /// <param name="responseOptions">Options resulting from the request. E.g. compressed response length</param>
        /// <returns>Sequence of data responses. The order of the responses matches order of the requests.</returns>
        protected abstract IEnumerable<DSDataResponse> GetDataBundleImpl(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, out IDictionary<string, object> responseOptions);

        /// <summary>
        /// Contains a request to the DSWS Data server to check server status.
        /// </summary>
        public void Ping()
        {
            // Null stands for no per-call options, so PingImpl receives null rather than an empty
            // dictionary, and the dictionary it returns is discarded here.
            this.Ping(null);
        }

        /// <summary>
        /// Similar to the above method with addition that it takes another parameter. Request options represent settings for current call such as timeout or proxy credentials.
        /// Those settings are applied only for duration of this call.
        /// </summary>
        public IDictionary<string, object> Ping(IDictionary<string, object> requestOptions)
        {
            // The result of PingImpl, null included, goes back to the caller untouched; this layer
            // adds no checks or defaults.
            return this.PingImpl(requestOptions);
        }

        /// <summary>
        /// Contains a request to the DSWS Data Server to validate Data Vendor username and password.
        /// </summary>
        /// <remarks>
        /// DSWS API implementations usually require an explicit invocation of a Logon method prior to 
        /// calling GetData or GetDataBundle methods. However WCF implementation of the GetData and GetDataBundle methods 
        /// will automatically invoke a Logon method, if it had not been called explicitly.
        /// </remarks>
        public void Logon()
        {
            // The options returned by Logon are thrown away here, so a caller who needs them for
            // successive requests must use the overload that returns them.
            Logon(null);
        }

        /// <summary>
        /// Similar to the above method with addition that it takes another parameter. Request options represent settings for current call such as timeout or proxy credentials.
        /// Those settings are applied only for duration of this call.
        /// </summary>
        public IDictionary<string, object> Logon(IDictionary<string, object> requestOptions)
        {
            // To reuse what LogonImpl returns, a caller passes that dictionary, or entries copied
            // from it, as requestOptions on later GetData or GetDataBundle calls; nothing here
            // stores it.
            return this.LogonImpl(requestOptions);
        }

        /// <summary>
        /// Contains a data request
        /// </summary>
        /// <param name="request">Data request</param>
        /// <returns>Data response</returns>
        public DSDataResponse GetData(DSDataRequest request)
        {
            // The local only exists because the full overload has an out parameter; its value is
            // dropped once the call returns, so response details such as a compressed length are
            // lost on this path.
            IDictionary<string, object> responseOptions;
            // Passing null means the request runs without per-call settings such as a timeout or
            // proxy credentials.
            return GetData(request, null, out responseOptions);
        }

        /// <summary>
        /// Similar to the above method with addition that it takes another parameter. Request options represent settings for current call such as timeout or proxy credentials.
        /// Those settings are applied only for duration of this call.
        /// </summary>
        public DSDataResponse GetData(DSDataRequest request, IDictionary<string, object> requestOptions, out IDictionary<string, object> responseOptions)
        {
            // C# requires GetDataImpl to assign responseOptions before it returns normally, so
            // this method can hand the out value through without setting it itself.
            return GetDataImpl(request, requestOptions, out responseOptions);
        }

        /// <summary>
        /// Contains an array of data requests.
        /// </summary>
        /// <remarks>
        /// GetDataBundle is basically the same as calling GetData once on an array of requests, but it also delivers the best possible performance in some circumstances.<para/>  
        /// Responses are returned in the same order as the requests. All requests must be associated with the client.<para/> 
        /// If any of the requests is invalid, data will not be returned for that request and the response will have an instrument of null: 
        /// and errorCode other than SCE.SUCCESS. Errors from one request do not stop othere request from executing. On the other hand, 
        /// if the service throws an exception, the whole request fails.<para/>
        /// This function operates on one request collection at a time. Even if you use the streaming nature of OperationContract, 
        /// you are still limited to processing just one request collection at a time.
        /// </remarks>
        /// <param name="requests">Array of asynchronous requests</param>
        /// <returns>Sequence of data responses. The order of the responses matches order of the requests.</returns>
        public IEnumerable<DSDataResponse> GetDataBundle(IEnumerable<DSDataRequest> requests)
        {
            // As with GetData, this local only satisfies the out parameter and is discarded, so
            // bundle-level response details are not available to callers of this overload.
            IDictionary<string, object> responseOptions;
            // Responses are matched to requests by position, so with three requests the third
            // response belongs to the third request, even when that request failed and its
            // instrument is null.
            return GetDataBundle(requests, null, out responseOptions);
        }

        /// <summary>
        /// Similar to the above method with addition that it takes another parameter. Request options represent settings for current call such as timeout or proxy credentials.
        /// Those settings are applied only for duration of this call.
        /// </summary>
        public IEnumerable<DSDataResponse> GetDataBundle(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, out IDictionary<string, object> responseOptions)
        {
            // The one requestOptions dictionary applies to the whole bundle; requests cannot carry
            // different timeouts or credentials within a single call.
            return GetDataBundleImpl(requests, requestOptions, out responseOptions);
        }
    }
}
