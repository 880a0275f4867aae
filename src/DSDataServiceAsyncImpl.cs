using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// Zalvizo Web Service API Asynchronous interface implementation.
    /// </summary>
    sealed class DSDataServiceAsyncImpl : IDSDataServiceAsync
    {
        /// <summary>
        /// Singleton instance
        /// </summary>
        static readonly DSDataServiceAsyncImpl _instance = new DSDataServiceAsyncImpl();
        /// <summary>
        /// Singleton instance
        /// </summary>
        internal static DSDataServiceAsyncImpl Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Default ctor.
        /// (This class is a singleton, so limit default ctor visibility to private)
        /// </summary>
        DSDataServiceAsyncImpl()
        {
        }

        /// <summary>
        /// Protected base class override.
        /// Do the actual Logon. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override IAsyncResult BeginLogonImpl(IDictionary<string, object> requestOptions, AsyncCallback callback, Object asyncState)
        {
            DSGetTokenRequest request = ConstructGetTokenRequest(requestOptions);

            //Create a wrapper so we can dispose the client when the async call completes and  
            //also raise the appropriate coresponding callback with the correct args, state etc.
                 
            ClientWrapper clientWrapper  = ClientWrapper.Create();             
            var wrappedState = new WrappedState(callback, asyncState, clientWrapper);
            return new WrappedAsyncResult(clientWrapper.DSServiceClient.BeginGetToken(request, wrappedState.WrappedAsyncCallback, wrappedState));
        }

        /// <summary>
        /// Protected base class override.
        /// Do the actual result extract & token parsing. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override IDictionary<string, object> EndLogonImpl(IAsyncResult result)
        {
            var wrappedResult = (WrappedAsyncResult)result;
            try
            {
                DSGetTokenResponse response = wrappedResult.WrappedState.Client.DSServiceClient.EndGetToken(wrappedResult.OriginalResult);
                ProcessGetTokenResponse(response);
                return response.Properties.FromDSStringObjectKVPair();
            }
            finally
            {
                wrappedResult.WrappedState.Client.Dispose();
            }
        }

        /// <summary>
        /// Protected base class override.
        /// Do the actual result extract & token parsing. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override void LogonAsyncImpl(IDictionary<string, object> requestOptions, object userState)
        {
            var profiler = ProfileUtil.Begin(DSClient.Options.Advanced.ProfileLevel > 0);
            DSGetTokenRequest request = ConstructGetTokenRequest(requestOptions);

            //Create a wrapper so we can dispose the client when the async call completes and  
            //also raise the appropriate coresponding callback with the correct args, state etc.
            
            ClientWrapper clientWrapper = ClientWrapper.Create();
            clientWrapper.DSServiceClient.GetTokenCompleted += 
                delegate(Object sender, IDSServiceOpCompletedEventArgs<DSGetTokenResponse> args)
                {
                    clientWrapper.Dispose();
                    ProcessGetTokenResponse(args.Result);
                    
                    if (profiler.End())
                    {
                        Logger.LogInfo("LogonAsyncImpl time '{0}'", profiler.Elapsed);
                    }

                    OnLogonCompleted(new IDSDataServiceAsync.LogonCompletedEventArgs(args.Error, false /* we are never canceled */, userState));
                };
            clientWrapper.DSServiceClient.GetTokenAsync(request, clientWrapper);
        }

        /// <summary>
        /// Protected base class override.
        /// Do the actual request construction and triggering async web service call. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override IAsyncResult BeginGetDataImpl(DSDataRequest request, IDictionary<string, object> requestOptions, AsyncCallback callback, Object asyncState)
        {
            VerifyRequestArguments(request);
            if (IsTokenAvailable())
            {
                return BeginGetDataImpl_TokenChecked(request, requestOptions, callback, asyncState);
            }
            else
            {
                //Need to logon first Create a wrapper so we can trigger the actual data request once getting the token succeeds and 
                //also de-multi-plex callbacks ensuring proper consumer is notified of logon/data async completion.

                var logonResult = new LogonWrappedAsyncResult(callback, asyncState, 
                  (LogonWrappedAsyncResult logonResultInstance) =>
                  {
                      logonResultInstance.Result_Data = 
                        BeginGetDataImpl_TokenChecked(request, requestOptions, logonResultInstance.DataCompletedCallback, logonResultInstance);
                  });
                logonResult.Result_Logon = BeginLogonImpl(null, logonResult.LogonCompletedCallback, logonResult);
                
                return logonResult;
            }
        }

        /// <summary>
        /// Protected base class override.
        /// Processes the result of an async data request to obtain and return the response. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override DSDataResponse EndGetDataImpl(IAsyncResult result, out IDictionary<string, object> responseOptions)
        {
            if (result is WrappedAsyncResult)
            {
                return EndGetDataImpl_TokenChecked((WrappedAsyncResult) result, out responseOptions);
            }
            else if (result is LogonWrappedAsyncResult)
            {
                var logonResult = (LogonWrappedAsyncResult) result;
                try
                {
                    /* If an automatic logon was performed then finish it so we can catch any errors */
                    logonResult.EnsureLogonCompleted();

                    return EndGetDataImpl_TokenChecked(logonResult.Result_Data, out responseOptions);
                }
                finally
                {
                    /* This only signals an 'OnCompleted' wait handle and removes the reference to it. */
                    logonResult.Dispose();
                }
            }
            else
            {
                throw new ArgumentException("Unrecognized async result");
            }
        }

        /// <summary>
        /// Protected base class override.
        /// Do the actual request construction and triggering async web service call. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override void GetDataAsyncImpl(DSDataRequest request, IDictionary<string, object> requestOptions, Object userState)
        {
            VerifyRequestArguments(request);
            var profiler = ProfileUtil.Begin(DSClient.Options.Advanced.ProfileLevel > 0);

            Action<AsyncCompletedEventArgs> tokenCheckedCallback =
                (tokenArgs) =>
                {
                    if (tokenArgs.Error != null)
                    {
                        var argsFailed = new IDSDataServiceAsync.GetDataCompletedEventArgs(null, tokenArgs.Error, false, userState);
                        OnGetDataCompleted(argsFailed);
                        return;
                    }

                    DSGetDataRequest dataRequest = new DSGetDataRequest
                    {
                        TokenValue = DSClient.Options.CurrentTokenValue,
                        DataRequest = request,
                        Properties = requestOptions.ToDSStringObjectKVPair()
                    };

                    //Create a wrapper so we can dispose the client when the async call completes
                    //also raise the appropriate coresponding callback with the correct args, state etc.

                    ClientWrapper clientWrapper = ClientWrapper.Create();
                    clientWrapper.DSServiceClient.GetDataCompleted +=
                        delegate(Object sender, IDSServiceOpCompletedEventArgs<DSGetDataResponse> args)
                        {
                            clientWrapper.Dispose();
                            IDSDataServiceAsync.GetDataCompletedEventArgs resultArgs;
                            if (args.Error != null)
                            {
                                resultArgs = new IDSDataServiceAsync.GetDataCompletedEventArgs(null, args.Error, false, userState);
                            }
                            else
                            {
                                var newResponseOptions = args.Result.Properties.FromDSStringObjectKVPair();
                                if (profiler.End())
                                {
                                    newResponseOptions = newResponseOptions.SafeAddOption("DswsApi.TimeTaken", profiler.Elapsed);

                                    Logger.LogInfo("GetDataAsyncImpl time '{0}'", profiler.Elapsed);
                                }

                                resultArgs = new IDSDataServiceAsync.GetDataCompletedEventArgs(new Object[] { args.Result.DataResponse, newResponseOptions }, null, false, userState);
                            }
                            OnGetDataCompleted(resultArgs);
                        };
                    clientWrapper.DSServiceClient.GetDataAsync(dataRequest, clientWrapper);
                };

            EnsureTokenAvailableAsync(tokenCheckedCallback, null);
        }

        /// <summary>
        /// Protected base class override.
        /// Do the actual request construction and triggering async web service call. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override IAsyncResult BeginGetDataBundleImpl(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, AsyncCallback callback, Object asyncState)
        {
            VerifyRequestsArguments(requests);
            if (IsTokenAvailable())
            {
                return BeginGetDataBundleImpl_TokenChecked(requests, requestOptions, callback, asyncState);
            }
            else
            {
                //Need to logon first Create a wrapper so we can trigger the actual data request once getting the token succeeds and 
                //also de-multi-plex callbacks ensuring proper consumer is notified of logon/data async completion.

                var logonResult = new LogonWrappedAsyncResult(callback, asyncState, 
                    (LogonWrappedAsyncResult logonResultInstance) =>
                    {
                        logonResultInstance.Result_Data = 
                            BeginGetDataBundleImpl_TokenChecked(requests, requestOptions, logonResultInstance.DataCompletedCallback, logonResultInstance);
                    });
                logonResult.Result_Logon = BeginLogonImpl(null, logonResult.LogonCompletedCallback, logonResult);

                return logonResult;
            }
        }

        /// <summary>
        /// Protected base class override.
        /// Processes the result of an async data request to obtain and return the response. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override IEnumerable<DSDataResponse> EndGetDataBundleImpl(IAsyncResult result, out IDictionary<string, object> responseOptions)
        {
            if (result is WrappedAsyncResult)
            {
                return EndGetDataBundleImpl_TokenChecked((WrappedAsyncResult)result, out responseOptions);
            }
            else if (result is LogonWrappedAsyncResult)
            {
                var logonResult = (LogonWrappedAsyncResult)result;
                try
                {
                    /* If an automatic logon was performed then finish it so we can catch any errors */
                    logonResult.EnsureLogonCompleted();

                    return EndGetDataBundleImpl_TokenChecked(logonResult.Result_Data, out responseOptions);
                }
                finally
                {
                    /* This only signals an 'OnCompleted' wait handle and removes the reference to it. */
                    logonResult.Dispose();
                }
            }
            else
            {
                throw new ArgumentException("Unrecognized async result");
            }
        }

        /// <summary>
        /// Protected base class override.
        /// Do the actual request construction and triggering async web service call. Private classes can call this version instead of the public version if already streamlined
        /// </summary>
        protected override void GetDataBundleAsyncImpl(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, Object userState)
        {
            VerifyRequestsArguments(requests);
            var profiler = ProfileUtil.Begin(DSClient.Options.Advanced.ProfileLevel > 0);

            Action<AsyncCompletedEventArgs> tokenCheckedCallback =
                (tokenArgs) =>
                {
                    if (tokenArgs.Error != null)
                    {
                        var argsFailed = new IDSDataServiceAsync.GetDataBundleCompletedEventArgs(null, tokenArgs.Error, false, userState);
                        OnGetDataBundleCompleted(argsFailed);
                        return;
                    }

                    /* Now chop the requested Data Requests to an acceptable size */
                    RequestBundleFormatterAsync formatter;
                    try
                    {
                        formatter = new RequestBundleFormatterAsync(requests);
                    }
                    catch (Exception e)
                    {
                        var argsFailed = new IDSDataServiceAsync.GetDataBundleCompletedEventArgs(null, e, false, userState);
                        OnGetDataBundleCompleted(argsFailed);
                        return;
                    }

                    GetDataBundleAsyncSplitted(formatter, requestOptions, userState, profiler);
                };

            EnsureTokenAvailableAsync(tokenCheckedCallback, null);
        }

        /// <summary>
        /// Called after the requests have been grouped properly by 'formatter' such that their
        /// number of invidual requests is not too big for the service to handle (see MaxRequestsInDataBundle) 
        /// </summary>
        /// <param name="formatter">Formated requests grouped as explained above</param>
        /// <param name="requestOptions">Request options</param>
        /// <param name="userState">User state (async)</param>
        void GetDataBundleAsyncSplitted(RequestBundleFormatterAsync formatter, 
            IDictionary<string, object> requestOptions, Object userState, ProfileUtil profiler)
        {
            /* Get chunk of requests for this round */
            DSGetDataBundleRequest dataRequest = new DSGetDataBundleRequest
            {
                TokenValue = DSClient.Options.CurrentTokenValue,
                DataRequests = formatter.GetCurrentRequest().ToArray(),
                Properties = requestOptions.ToDSStringObjectKVPair()
            };

            //Create a wrapper so we can dispose the client when the async call completes
            //also raise the appropriate coresponding callback with the correct args, state etc.

            ClientWrapper clientWrapper = ClientWrapper.Create();
            clientWrapper.DSServiceClient.GetDataBundleCompleted +=
                delegate (Object sender, IDSServiceOpCompletedEventArgs<DSGetDataBundleResponse> args)
                {
                    clientWrapper.Dispose();
                    IDSDataServiceAsync.GetDataBundleCompletedEventArgs resultArgs;
                    if (args.Error != null)
                    {
                        resultArgs = new IDSDataServiceAsync.GetDataBundleCompletedEventArgs(null, args.Error, false, userState);
                        OnGetDataBundleCompleted(resultArgs);
                    }
                    else
                    {
                        /* Append current bundle Requests to response*/
                        formatter.SetCurrentResponse(args.Result.DataResponses);

                        /* Check if we have more requests sent */
                        if (!formatter.MoveNext())
                        {
                            var newResponseOptions = args.Result.Properties.FromDSStringObjectKVPair();
                            if (profiler.End())
                            {
                                newResponseOptions = newResponseOptions.SafeAddOption("DswsApi.TimeTaken", profiler.Elapsed);

                                Logger.LogInfo("GetDataBundleAsyncImpl time '{0}' ({1} requests)", profiler.Elapsed, dataRequest.DataRequests.Length);
                            }

                            resultArgs = new IDSDataServiceAsync.GetDataBundleCompletedEventArgs(
                                new Object[] { formatter.GetAllResponses().ToArray(), newResponseOptions }, null, false, userState);
                            OnGetDataBundleCompleted(resultArgs);
                        }
                        else
                        {
                            // Need to continue the job
                            GetDataBundleAsyncSplitted(formatter, requestOptions, userState, profiler);
                        }
                    }
                };
            clientWrapper.DSServiceClient.GetDataBundleAsync(dataRequest, clientWrapper);
        }

        /// <summary>
        /// Private version of BeginGetDataImpl following the guarantee by the caller that token has already been verified/retrieved.
        /// </summary>
        WrappedAsyncResult BeginGetDataImpl_TokenChecked(DSDataRequest request, IDictionary<string, object> requestOptions, AsyncCallback callback, Object asyncState)
        {
            DSGetDataRequest dataRequest = new DSGetDataRequest
            {
                TokenValue = DSClient.Options.CurrentTokenValue,
                DataRequest = request,
                Properties = requestOptions.ToDSStringObjectKVPair()
            };

            ClientWrapper clientWrapper = ClientWrapper.Create();
            var wrappedState = new WrappedState(callback, asyncState, clientWrapper);
            return new WrappedAsyncResult(clientWrapper.DSServiceClient.BeginGetData(dataRequest, wrappedState.WrappedAsyncCallback, wrappedState));
        }

        /// <summary>
        /// Private version of EndGetDataImpl following the guarantee by the caller that token has already been verified/retrieved.
        /// </summary>
        DSDataResponse EndGetDataImpl_TokenChecked(WrappedAsyncResult wrappedResult, out IDictionary<string, object> responseOptions)
        {
            try
            {
                DSGetDataResponse response = wrappedResult.WrappedState.Client.DSServiceClient.EndGetData(wrappedResult.OriginalResult);
                responseOptions = response.Properties.FromDSStringObjectKVPair();
                return response.DataResponse;
            }
            finally
            {
                wrappedResult.WrappedState.Client.Dispose();
            }
        }

        /// <summary>
        /// Private version of BeginGetDataBundleImpl following the guarantee by the caller that token has already been verified/retrieved.
        /// </summary>
        WrappedAsyncResult BeginGetDataBundleImpl_TokenChecked(IEnumerable<DSDataRequest> requests, IDictionary<string, object> requestOptions, AsyncCallback callback, Object asyncState)
        {
            DSGetDataBundleRequest dataRequest = new DSGetDataBundleRequest
            {
                TokenValue = DSClient.Options.CurrentTokenValue,
                DataRequests = requests.ToArray(),
                Properties = requestOptions.ToDSStringObjectKVPair()
            };

            ClientWrapper clientWrapper = ClientWrapper.Create();
            var wrappedState = new WrappedState(callback, asyncState, clientWrapper);
            return new WrappedAsyncResult(clientWrapper.DSServiceClient.BeginGetDataBundle(dataRequest, wrappedState.WrappedAsyncCallback, wrappedState));
        }

        /// <summary>
        /// Private version of EndGetDataBundleImpl following the guarantee by the caller that token has already been verified/retrieved.
        /// </summary>
        IEnumerable<DSDataResponse> EndGetDataBundleImpl_TokenChecked(WrappedAsyncResult wrappedResult, out IDictionary<string, object> responseOptions)
        {
            try
            {
                DSGetDataBundleResponse response = wrappedResult.WrappedState.Client.DSServiceClient.EndGetDataBundle(wrappedResult.OriginalResult);
                responseOptions = response.Properties.FromDSStringObjectKVPair();
                return response.DataResponses;
            }
            finally
            {
                wrappedResult.WrappedState.Client.Dispose();
            }
        }

        /// <summary>
        /// Do the actual request construction and triggering async web service call.
        /// </summary>
        /// <param name="tokenAvailableCallback">(Optional) called when the token is available</param>
        /// <param name="state">(Optional) given back when the tokenCheckedCallbac is called.</param>
        void EnsureTokenAvailableAsync(Action<AsyncCompletedEventArgs> tokenAvailableCallback, Object state)
        {
            if (!IsTokenAvailable())
            {
                /* Do async rq
                 * We cannot use the 'Logon' methods since we need to chain this call to the user's request (will be executed by tokenAvailableCallback)
                 */ 
                DSGetTokenRequest request = ConstructGetTokenRequest(null);

                //Create a wrapper so we can dispose the client when the async call completes

                ClientWrapper clientWrapper = ClientWrapper.Create();
                var wrappedState = new WrappedState(null, new Object[] { state, tokenAvailableCallback }, clientWrapper);
                clientWrapper.DSServiceClient.GetTokenCompleted +=
                    delegate(Object sender, IDSServiceOpCompletedEventArgs<DSGetTokenResponse> args)
                    {
                        var tokenRequestState = (WrappedState)args.UserState;
                        tokenRequestState.Client.Dispose();
                        ProcessGetTokenResponse(args.Result);

                        var originalState = (Object[])tokenRequestState.OriginalState;
                        var tokenCheckResultArgs = new AsyncCompletedEventArgs(args.Error, false /* we are never canceled */, originalState[0]);
                        ((Action<AsyncCompletedEventArgs>)originalState[1])(tokenCheckResultArgs);
                    };
                clientWrapper.DSServiceClient.GetTokenAsync(request, wrappedState);
            }
            else
            {
                /* Already have a token */
                tokenAvailableCallback(new AsyncCompletedEventArgs(null, false /* we are never canceled */, state));
            }            
        }

        bool IsTokenAvailable()
        {
            if (!string.IsNullOrEmpty(DSClient.Options.CurrentTokenValue))
            {
                if (DSClient.Options.CurrentTokenExpiry > DateTime.UtcNow)
                {
                    return true;
                }
            }

            if (DSClient.Options.Advanced.DonotAutoLogon)
            {
                /* Dont do auto-login , simply return */
                return true;
            }

            /* Otherwise verify this may turn out to be a double-verify on the server side */
            VerifyGetTokenArguments();

            return false;
        }

        /// <summary>
        /// Holds the client, the original callback and the original state of an async call.
        /// </summary>
        sealed class WrappedState
        {
            public ClientWrapper Client;
            public Object OriginalState;
            AsyncCallback OriginalCallback;

            public WrappedState(AsyncCallback originalCallback, Object origState, ClientWrapper client)
            {
                OriginalCallback = originalCallback;
                OriginalState = origState;
                Client = client;
            }

            /// <summary>
            /// Raises the original callback with a wrapped async result.
            /// </summary>
            public void WrappedAsyncCallback(IAsyncResult result)
            {
                if (OriginalCallback != null)
                {
                    OriginalCallback(new WrappedAsyncResult(result));
                }
            }
        }

        /// <summary>
        /// Async result exposing the original state to the consumer while keeping the wrapped state.
        /// </summary>
        sealed class WrappedAsyncResult : IAsyncResult
        {
            IAsyncResult _origResult;

            public WrappedAsyncResult(IAsyncResult origResult)
            {
                _origResult = origResult;
            }

            public WrappedState WrappedState
            {
                get
                {
                    return (WrappedState)_origResult.AsyncState;
                }
            }

            public IAsyncResult OriginalResult
            {
                get
                {
                    return _origResult;
                }
            }

            Object IAsyncResult.AsyncState
            {
                get
                {
                    return this.WrappedState.OriginalState;
                }
            }

            WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get
                {
                    return _origResult.AsyncWaitHandle;
                }
            }

            bool IAsyncResult.CompletedSynchronously
            {
                get
                {
                    return _origResult.CompletedSynchronously;
                }
            }

            bool IAsyncResult.IsCompleted
            {
                get
                {
                    return _origResult.IsCompleted;
                }
            }
        }

        /// <summary>
        /// Async result chaining an automatic logon with the subsequent data request.
        /// </summary>
        sealed class LogonWrappedAsyncResult : IAsyncResult
        {
            AsyncCallback _origCallback;
            Object _origState;
            Action<LogonWrappedAsyncResult> _logonCompletedCallback;
            IAsyncResult _rawAsyncResult;
            AsyncResultType _asyncResultType;
            Exception _logonError;

            const int c_StatePending = 0;
            const int c_StateCompletedSynchronously = 1;
            const int c_StateCompletedAsynchronously = 2;
            int _completedState;
            ManualResetEvent _asyncWaitHandle;

            public IAsyncResult Result_Logon
            {
                get
                {
                    return _rawAsyncResult;
                }
                set
                {
                    if (_asyncResultType != AsyncResultType.Data)
                    {
                        _rawAsyncResult = value;
                        _asyncResultType = AsyncResultType.Logon;
                    }
                }
            }

            public WrappedAsyncResult Result_Data
            {
                get
                {
                    return (WrappedAsyncResult)_rawAsyncResult;
                }
                set
                {
                    _rawAsyncResult = value;
                    _asyncResultType = AsyncResultType.Data;
                }
            }

            public LogonWrappedAsyncResult(AsyncCallback origCallback, Object origState, Action<LogonWrappedAsyncResult> logonCompletedCallback)
            {
                _origCallback = origCallback;
                _origState = origState;
                _logonCompletedCallback = logonCompletedCallback;
            }

            Object IAsyncResult.AsyncState
            {
                get
                {
                    return _origState;
                }
            }

            bool IAsyncResult.CompletedSynchronously
            {
                get
                {
                    if (_asyncResultType != AsyncResultType.Data)
                    {
                        return Thread.VolatileRead(ref _completedState) == c_StateCompletedSynchronously;
                    }
                    return ((IAsyncResult)Result_Data).CompletedSynchronously;
                }
            }

            bool IAsyncResult.IsCompleted
            {
                get
                {
                    if (_asyncResultType != AsyncResultType.Data)
                    {
                        return Thread.VolatileRead(ref _completedState) != c_StatePending;
                    }
                    return ((IAsyncResult)Result_Data).IsCompleted;
                }
            }

            WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get
                {
                    if (_asyncResultType == AsyncResultType.Data)
                    {
                        return ((IAsyncResult)Result_Data).AsyncWaitHandle;
                    }

                    if (_asyncWaitHandle == null)
                    {
                        bool done = ((IAsyncResult)this).IsCompleted;
                        var waitHandle = new ManualResetEvent(done);
                        if (Interlocked.CompareExchange(ref _asyncWaitHandle, waitHandle, null) != null)
                        {
                            /* Another thread created the handle first */
                            waitHandle.Close();
                        }
                        else if (!done && ((IAsyncResult)this).IsCompleted)
                        {
                            /* Completed while the handle was being created */
                            _asyncWaitHandle.Set();
                        }
                    }
                    return _asyncWaitHandle;
                }
            }

            /// <summary>
            /// Finishes the logon (if still pending) and rethrows any logon error.
            /// </summary>
            public void EnsureLogonCompleted()
            {
                lock (this)
                {
                    if (_asyncResultType == AsyncResultType.Logon && !((IAsyncResult)this).IsCompleted)
                    {
                        LogonCompletedCallback(Result_Logon);
                    }
                }

                if (_logonError != null)
                {
                    throw _logonError;
                }
            }

            public void DataCompletedCallback(IAsyncResult dataCompletedResult)
            {
                if (_asyncWaitHandle != null)
                {
                    _asyncWaitHandle.Set();
                }

                if (_origCallback != null)
                {
                    _origCallback(this);
                }
            }

            public void LogonCompletedCallback(IAsyncResult logonCompletedResult)
            {
                lock (this)
                {
                    if (Thread.VolatileRead(ref _completedState) != c_StatePending)
                    {
                        /* Already finished by EnsureLogonCompleted */
                        return;
                    }

                    try
                    {
                        DSDataServiceAsyncImpl.Instance.EndLogonImpl(logonCompletedResult);
                    }
                    catch (Exception e)
                    {
                        _logonError = e;
                    }

                    Interlocked.Exchange(ref _completedState, c_StateCompletedAsynchronously);
                    Result_Logon = logonCompletedResult;

                    if (_logonError == null)
                    {
                        /* Logon succeeded: trigger the data request */
                        _logonCompletedCallback(this);
                    }
                }

                if (_logonError != null)
                {
                    if (_asyncWaitHandle != null)
                    {
                        _asyncWaitHandle.Set();
                    }

                    if (_origCallback != null)
                    {
                        _origCallback(this);
                    }
                }
            }

            public void Dispose()
            {
                if (_asyncWaitHandle != null)
                {
                    _asyncWaitHandle.Close();
                    _asyncWaitHandle = null;
                }
            }

            enum AsyncResultType
            {
                Logon = 0,
                Data = 1,
            }
        }
    }
}
