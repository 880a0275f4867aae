/*
 * Implements IDSServiceClient over a WCF channel to IDSService, offering blocking calls, Begin/End
 * pairs and event-based async calls for the token, data and bundle operations. The static
 * constructor builds a channel factory once from DSClient.Options, either from a named config
 * endpoint or from a custom binding (UTF-8 SOAP 1.1 text encoding, optionally wrapped in
 * compression, over HTTPS). Token and data factory fields both reference that one factory. Each
 * instance lazily creates its token and data channels on first use and converts call failures to
 * DSException. The ...Async methods go through InvokeAsync, which starts the Begin call, ends it
 * synchronously or in OnAsyncCallCompleted, and posts the outcome to the captured AsyncOperation
 * so the Completed events are raised there.
 */
namespace Zalvizo.DswsApi
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.Text;
    using System.Threading;
    using Zalvizo.DswsApi.WcfCompressionUtil;
    using System.Diagnostics;

    #region ServiceProxy

    /// <summary>
    /// Instances come from Create and start with no channels. Each instance owns its two channels,
    /// while the factories are static and shared by every instance.
    /// </summary>
    internal sealed class DSServiceClient_Soap : IDSServiceClient
    {
        /// <summary>
        /// This is set once by the static constructor. In both configurations it refers to the same
        /// factory object as _dataChannelFactory.
        /// </summary>
        private static readonly ChannelFactory<IDSService> _tokenChannelFactory;
        private static readonly ChannelFactory<IDSService> _dataChannelFactory;


        /// <summary>
        /// Each channel is null until its first call, then created by EnsureTokenChannel or
        /// EnsureDataChannel and reused for the rest of the instance's life.
        /// </summary>
        private IDSService _tokenChannel;
        private IDSService _dataChannel;

        /// <summary>
        /// Each triple is created on the first call of the matching ...Async method and reused on
        /// later calls.
        /// </summary>
        private BeginOperationDelegate onBeginGetTokenDelegate;
        private EndOperationDelegate onEndGetTokenDelegate;
        private SendOrPostCallback onGetTokenCompletedDelegate;

        private BeginOperationDelegate onBeginGetDataDelegate;
        private EndOperationDelegate onEndGetDataDelegate;
        private SendOrPostCallback onGetDataCompletedDelegate;

        private BeginOperationDelegate onBeginGetDataBundleDelegate;
        private EndOperationDelegate onEndGetDataBundleDelegate;
        private SendOrPostCallback onGetDataBundleCompletedDelegate;

        /// <summary>
        /// Runs InitChannelFactories once, before the type is first used, so DSClient.Options must
        /// already hold the wanted values by then. Options changed afterwards do not reach the
        /// factories. An exception here surfaces as TypeInitializationException on every later use
        /// of the type.
        /// </summary>
        [DebuggerStepThrough]
        static DSServiceClient_Soap()
        {
            InitChannelFactories(
                out DSServiceClient_Soap._tokenChannelFactory,
                out DSServiceClient_Soap._dataChannelFactory);
        }

        /// <summary>
        /// Only channels that were actually created are shut down. Passing null to
        /// SafeDisposeChannel tries a graceful Close and falls back to Abort, swallowing errors, so
        /// Dispose itself does not throw for channel failures.
        /// </summary>
        [DebuggerStepThrough]
        void IDisposable.Dispose()
        {
            if (_tokenChannel != null)
            {
                SafeDisposeChannel((IClientChannel)_tokenChannel, null);
            }

            if (_dataChannel != null)
            {
                SafeDisposeChannel((IClientChannel)_dataChannel, null);
            }
        }

        /// <summary>
        /// Returns a fresh client with no open channels; the first call made on it opens the
        /// channel it needs.
        /// </summary>
        public static IDSServiceClient Create()
        {
            return new DSServiceClient_Soap();
        }

        [DebuggerStepThrough]
        public DSStringObjectKVPair[] Ping(DSStringObjectKVPair[] props)
        {
            /// we use data channel because ping can be done either 
            /// use username & password or ws_token.
            this.EnsureDataChannel(false);

            // EnsureDataChannel runs outside the try, so an error while opening the channel
            // propagates unwrapped. Only failures of the call itself become DSException.
            try
            {
                return _dataChannel.Ping(props);
            }
            catch (Exception excep)
            {
                throw this.ToDSException(excep);
            }
        }

        [DebuggerStepThrough]
        public DSGetTokenResponse GetToken(DSGetTokenRequest request)
        {
            // Token requests use the token channel, which shares the data channel's factory and
            // therefore its binding and address.
            this.EnsureTokenChannel(false);

            try
            {
                return _tokenChannel.GetToken(request);
            }
            catch (Exception excep)
            {
                throw this.ToDSException(excep);
            }
        }

        [DebuggerStepThrough]
        public DSGetDataResponse GetData(DSGetDataRequest request)
        {
            this.EnsureDataChannel(false);

            try
            {
                return _dataChannel.GetData(request);
            }
            catch (Exception excep)
            {
                throw this.ToDSException(excep);
            }
        }

        [DebuggerStepThrough]
        public DSGetDataBundleResponse GetDataBundle(DSGetDataBundleRequest request)
        {
            this.EnsureDataChannel(false);

            try
            {
                return _dataChannel.GetDataBundle(request);
            }
            catch (Exception excep)
            {
                throw this.ToDSException(excep);
            }
        }

        [DebuggerStepThrough]
        public IAsyncResult BeginGetToken(DSGetTokenRequest request, AsyncCallback callback, object asyncState)
        {
            // The channel is created but not opened here, so opening happens as part of the first
            // Begin call on it. Exceptions thrown by Begin are not converted to DSException; only
            // the End methods convert them.
            this.EnsureTokenChannel(true);

            return _tokenChannel.BeginGetToken(request, callback, asyncState);
        }

        /// <summary>
        /// This must receive the IAsyncResult returned by BeginGetToken on this same instance,
        /// since it ends the call on _tokenChannel. Service faults raised on completion are
        /// rethrown as DSException.
        /// </summary>
        [DebuggerStepThrough]
        public DSGetTokenResponse EndGetToken(IAsyncResult result)
        {
            try
            {
                return _tokenChannel.EndGetToken(result);
            }
            catch (Exception excep)
            {
                throw this.ToDSException(excep);
            }
        }

        [DebuggerStepThrough]
        public IAsyncResult BeginGetData(DSGetDataRequest request, AsyncCallback callback, object asyncState)
        {
            this.EnsureDataChannel(true);

            return _dataChannel.BeginGetData(request, callback, asyncState);
        }

        [DebuggerStepThrough]
        public DSGetDataResponse EndGetData(IAsyncResult result)
        {
            try
            {
                return _dataChannel.EndGetData(result);
            }
            catch (Exception excep)
            {
                throw this.ToDSException(excep);
            }
        }

        [DebuggerStepThrough]
        public IAsyncResult BeginGetDataBundle(DSGetDataBundleRequest request, AsyncCallback callback, object asyncState)
        {
            this.EnsureDataChannel(true);

            return _dataChannel.BeginGetDataBundle(request, callback, asyncState);
        }

        [DebuggerStepThrough]
        public DSGetDataBundleResponse EndGetDataBundle(IAsyncResult result)
        {
            try
            {
                return _dataChannel.EndGetDataBundle(result);
            }
            catch (Exception excep)
            {
                throw this.ToDSException(excep);
            }
        }

        /// <summary>
        /// A typed DSFault supplies its message, code and subcode to the DSException. Any other
        /// exception, for example a timeout or communication error, keeps only its Message. In both
        /// cases the original exception is kept as the inner exception.
        /// </summary>
        [DebuggerStepThrough]
        private DSException ToDSException(Exception excep)
        {
            if (excep is System.ServiceModel.FaultException<DSFault>)
            {
                var faultException = (FaultException<DSFault>)excep;

                return new DSException(
                    faultException.Detail.Message,
                    faultException.Detail.Code,
                    faultException.Detail.SubCode,
                    faultException);
            }
            else
            {
                return new DSException(excep.Message, excep);
            }
        }

        #region Async Method(Event-based Asynchronous Pattern)

        /// <summary>
        /// The request is packed into a one-element array that OnBeginGetToken unpacks at index 0.
        /// Nothing is returned here: the response or error arrives later through GetTokenCompleted
        /// with the same userState.
        /// </summary>
        [DebuggerStepThrough]
        public void GetTokenAsync(DSGetTokenRequest request, object userState)
        {
            this.onBeginGetTokenDelegate = this.onBeginGetTokenDelegate ?? new BeginOperationDelegate(this.OnBeginGetToken);
            this.onEndGetTokenDelegate = this.onEndGetTokenDelegate ?? new EndOperationDelegate(this.OnEndGetToken);
            this.onGetTokenCompletedDelegate = this.onGetTokenCompletedDelegate ?? new SendOrPostCallback(this.OnGetTokenCompleted);

            this.InvokeAsync(
                this.onBeginGetTokenDelegate,
                new object[] { request },
                this.onEndGetTokenDelegate,
                this.onGetTokenCompletedDelegate,
                userState);
        }

        [DebuggerStepThrough]
        public void GetDataAsync(DSGetDataRequest request, object userState)
        {
            this.onBeginGetDataDelegate = this.onBeginGetDataDelegate ?? new BeginOperationDelegate(this.OnBeginGetData);
            this.onEndGetDataDelegate = this.onEndGetDataDelegate ?? new EndOperationDelegate(this.OnEndGetData);
            this.onGetDataCompletedDelegate = this.onGetDataCompletedDelegate ?? new SendOrPostCallback(this.OnGetDataCompleted);

            this.InvokeAsync(
                this.onBeginGetDataDelegate,
                new object[] { request },
                this.onEndGetDataDelegate,
                this.onGetDataCompletedDelegate,
                userState);
        }

        [DebuggerStepThrough]
        public void GetDataBundleAsync(DSGetDataBundleRequest request, object userState)
        {
            this.onBeginGetDataBundleDelegate = this.onBeginGetDataBundleDelegate ?? new BeginOperationDelegate(this.OnBeginGetDataBundle);
            this.onEndGetDataBundleDelegate = this.onEndGetDataBundleDelegate ?? new EndOperationDelegate(this.OnEndGetDataBundle);
            this.onGetDataBundleCompletedDelegate = this.onGetDataBundleCompletedDelegate ?? new SendOrPostCallback(this.OnGetDataBundleCompleted);

            this.InvokeAsync(
                this.onBeginGetDataBundleDelegate,
                new object[] { request },
                this.onEndGetDataBundleDelegate,
                this.onGetDataBundleCompletedDelegate,
                userState);
        }

        /// <summary>
        /// These events are raised through the AsyncOperation captured when the ...Async call
        /// started. If no handler is attached when completion is posted, the outcome is dropped.
        /// </summary>
        public event EventHandler<IDSServiceOpCompletedEventArgs<DSGetTokenResponse>> GetTokenCompleted;

        public event EventHandler<IDSServiceOpCompletedEventArgs<DSGetDataResponse>> GetDataCompleted;

        public event EventHandler<IDSServiceOpCompletedEventArgs<DSGetDataBundleResponse>> GetDataBundleCompleted;

        /// <summary>
        /// Adapts the untyped InvokeAsync signature to BeginGetToken, so this also lazily creates
        /// the token channel.
        /// </summary>
        [DebuggerStepThrough]
        private IAsyncResult OnBeginGetToken(object[] inValues, AsyncCallback callback, object asyncState)
        {
            var request = (DSGetTokenRequest)(inValues[0]);

            return this.BeginGetToken(request, callback, asyncState);
        }

        /// <summary>
        /// Wraps the typed response in an object array for InvokeAsync. A DSException thrown by
        /// EndGetToken propagates to InvokeAsync or OnAsyncCallCompleted, which record it as the
        /// error.
        /// </summary>
        [DebuggerStepThrough]
        private object[] OnEndGetToken(IAsyncResult result)
        {
            var response = this.EndGetToken(result);

            return new object[] { response };
        }

        /// <summary>
        /// This runs through PostOperationCompleted, with state being the
        /// InvokeAsyncCompletedEventArgs built in CompleteAsyncCall. Results, Error and UserState
        /// are copied into the typed args; Cancelled is always false there.
        /// </summary>
        [DebuggerStepThrough]
        private void OnGetTokenCompleted(object state)
        {
            if (this.GetTokenCompleted != null)
            {
                var e = (InvokeAsyncCompletedEventArgs)state;

                this.GetTokenCompleted(this, new IDSServiceOpCompletedEventArgs<DSGetTokenResponse>(
                    e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// This is the data-request counterpart of OnBeginGetToken, reading the request from index
        /// 0.
        /// </summary>
        [DebuggerStepThrough]
        private IAsyncResult OnBeginGetData(object[] inValues, AsyncCallback callback, object asyncState)
        {
            var request = (DSGetDataRequest)(inValues[0]);

            return this.BeginGetData(request, callback, asyncState);
        }

        /// <summary>
        /// Wraps the data response in an object array, or lets the DSException from EndGetData
        /// propagate.
        /// </summary>
        [DebuggerStepThrough]
        private object[] OnEndGetData(IAsyncResult result)
        {
            var response = this.EndGetData(result);

            return new object[] { response };
        }

        /// <summary>
        /// Relays the posted completion to GetDataCompleted in the same way as OnGetTokenCompleted.
        /// </summary>
        [DebuggerStepThrough]
        private void OnGetDataCompleted(object state)
        {
            if (this.GetDataCompleted != null)
            {
                var e = (InvokeAsyncCompletedEventArgs)state;

                this.GetDataCompleted(this, new IDSServiceOpCompletedEventArgs<DSGetDataResponse>(
                    e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// This is the bundle-request counterpart of OnBeginGetToken.
        /// </summary>
        [DebuggerStepThrough]
        private IAsyncResult OnBeginGetDataBundle(object[] inValues, AsyncCallback callback, object asyncState)
        {
            var request = (DSGetDataBundleRequest)(inValues[0]);

            return this.BeginGetDataBundle(request, callback, asyncState);
        }

        /// <summary>
        /// Wraps the bundle response in an object array, or lets the DSException from
        /// EndGetDataBundle propagate.
        /// </summary>
        [DebuggerStepThrough]
        private object[] OnEndGetDataBundle(IAsyncResult result)
        {
            var response = this.EndGetDataBundle(result);

            return new object[] { response };
        }

        /// <summary>
        /// Relays the posted completion to GetDataBundleCompleted.
        /// </summary>
        [DebuggerStepThrough]
        private void OnGetDataBundleCompleted(object state)
        {
            if (this.GetDataBundleCompleted != null)
            {
                var e = (InvokeAsyncCompletedEventArgs)state;

                this.GetDataBundleCompleted(this, new IDSServiceOpCompletedEventArgs<DSGetDataBundleResponse>(
                    e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        #endregion


        #region Private Members

        /// <summary>
        /// Both out parameters always end up referring to the same ChannelFactory instance.
        /// </summary>
        [DebuggerStepThrough]
        private static void InitChannelFactories(
            out ChannelFactory<IDSService> tokenChannelFactory,
            out ChannelFactory<IDSService> dataChannelFactory)
        {
            DSEndPointBehavior epBehaviorOptions = DSClient.Options.EndPointBehavior;

            /// Initialize WCF service endpoint factory.
            /// 
            if (!string.IsNullOrEmpty(DSClient.Options.EndPointBehavior.OverriddenEndPointConfigurationName))
            {
                // A non-empty configuration name makes WCF take binding and address from that
                // endpoint in the application configuration. Compression, sizes, timeouts, the
                // object-graph limit and the service URI from the options are then not applied.
                dataChannelFactory = new ChannelFactory<IDSService>(epBehaviorOptions.OverriddenEndPointConfigurationName);
                tokenChannelFactory = dataChannelFactory;
            }
            else
            {
                /// init encoding
                MessageEncodingBindingElement messageEncodeBindingEle = new TextMessageEncodingBindingElement
                {
                    WriteEncoding = Encoding.UTF8,
                    MessageVersion = MessageVersion.Soap11
                };

                // Compression wraps the text encoder instead of replacing it. The quota code below
                // relies on this nesting to reach the text encoder through Elements[0].
                if (epBehaviorOptions.UseCompression)
                {
                    messageEncodeBindingEle = new CompressionMessageEncodingBindingElement()
                    {
                        InnerMessageEncodingBindingElement = messageEncodeBindingEle
                    };
                }

                /// https
                HttpsTransportBindingElement httpsTransportBindingEle = new HttpsTransportBindingElement();
                // Both limits take the same value, which buffered transfer (the transport's
                // default) requires.
                httpsTransportBindingEle.MaxBufferSize = epBehaviorOptions.MaximumMessageSize;
                // After the binding is built, the next statements take the text encoder out of
                // Elements[0], unwrapping the compression element when present. They set
                // MaxArrayLength from MaxItemsInObjectGraph and MaxStringContentLength from
                // MaximumMessageSize.
                httpsTransportBindingEle.MaxReceivedMessageSize = epBehaviorOptions.MaximumMessageSize;

                /// customBinding
                CustomBinding customBinding = new CustomBinding(messageEncodeBindingEle, httpsTransportBindingEle)
                {
                    SendTimeout = epBehaviorOptions.ConnectionSendTimeout,
                    ReceiveTimeout = epBehaviorOptions.ConnectionReceiveTimeout,
                };

                (((TextMessageEncodingBindingElement)(epBehaviorOptions.UseCompression
                    ? ((CompressionMessageEncodingBindingElement)customBinding.Elements[0]).InnerMessageEncodingBindingElement
                    : customBinding.Elements[0])).ReaderQuotas).MaxArrayLength = epBehaviorOptions.MaxItemsInObjectGraph;

                (((TextMessageEncodingBindingElement)(epBehaviorOptions.UseCompression
                    ? ((CompressionMessageEncodingBindingElement)customBinding.Elements[0]).InnerMessageEncodingBindingElement
                    : customBinding.Elements[0])).ReaderQuotas).MaxStringContentLength = epBehaviorOptions.MaximumMessageSize;


                dataChannelFactory = new ChannelFactory<IDSService>(customBinding, DSClient.Options.Advanced.ServiceUri.GetHttpsUri());

                if (epBehaviorOptions.UseCompression)
                {
                    // This behavior is added only together with the compression encoder.
                    dataChannelFactory.Endpoint.Behaviors.Add(new HttpAutoDecompressBehavior { Enabled = true });
                }


                // The behavior is applied to every operation of the contract on the factory before
                // any channel is created, so each operation's serializer honours
                // MaxItemsInObjectGraph.
                dataChannelFactory.Endpoint.Contract.Operations.ToList()
                    .ForEach(op =>
                    {
                        // Some runtimes give the operations no serializer behavior: add one.
                        if (op.Behaviors.Find<DataContractSerializerOperationBehavior>() == null)
                        {
                            op.Behaviors.Add(new DataContractSerializerOperationBehavior(op));
                        }
                        // Looks the behavior up again so the limit is set whether it was just
                        // added or already present.
                        op.Behaviors.Find<DataContractSerializerOperationBehavior>()
                            .MaxItemsInObjectGraph = epBehaviorOptions.MaxItemsInObjectGraph;
                    });


                // Token and data calls therefore share one binding, one address and one set of
                // limits.
                tokenChannelFactory = dataChannelFactory;
            }
        }

        /// <summary>
        /// The channel is created only when the field is null. Synchronous callers open it at once,
        /// so open failures surface before the request is sent; async callers skip Open.
        /// </summary>
        [DebuggerStepThrough]
        private void EnsureTokenChannel(bool isAsync)
        {
            if (_tokenChannel == null)
            {
                _tokenChannel = _tokenChannelFactory.CreateChannel();

                if (!isAsync)
                {
                    ((IClientChannel)_tokenChannel).Open();
                }
            }
        }

        /// <summary>
        /// Same pattern as EnsureTokenChannel, for the channel used by Ping, GetData and
        /// GetDataBundle.
        /// </summary>
        [DebuggerStepThrough]
        private void EnsureDataChannel(bool isAsync)
        {
            if (_dataChannel == null)
            {
                _dataChannel = _dataChannelFactory.CreateChannel();

                if (!isAsync)
                {
                    ((IClientChannel)_dataChannel).Open();
                }
            }
        }

        /// <summary>
        /// isException selects the strategy. Null means Close, then Abort if Close throws; true
        /// means Abort only; false means Close only. Every path swallows exceptions.
        /// </summary>
        [DebuggerStepThrough]
        private void SafeDisposeChannel(IClientChannel channel, Nullable<bool> isException)
        {
            if (!isException.HasValue)
            {
                try
                {
                    channel.Close();
                }
                catch (Exception)
                {
                    try
                    {
                        channel.Abort();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (isException.Value)
            {
                try
                {
                    channel.Abort();
                }
                catch (Exception)
                {
                }
            }
            else
            {
                try
                {
                    channel.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The AsyncOperation captures the caller's synchronization context together with
        /// userState. Begin is started with OnAsyncCallCompleted as the callback. If the call
        /// completed synchronously, that callback returns early and this method ends the call
        /// itself. If Begin or End throws, the error is completed here. Otherwise completion
        /// happens in OnAsyncCallCompleted.
        /// </summary>
        [DebuggerStepThrough]
        private void InvokeAsync(
            BeginOperationDelegate beginOperationDelegate,
            object[] inValues,
            EndOperationDelegate endOperationDelegate,
            SendOrPostCallback operationCompletedCallback,
            object userState)
        {
            var operationContext = new AsyncOperationContext(
                AsyncOperationManager.CreateOperation(userState),
                endOperationDelegate,
                operationCompletedCallback);


            Exception error = null;
            object[] results = null;
            IAsyncResult asyncResult = null;

            try
            {
                asyncResult = beginOperationDelegate.Invoke(inValues, new AsyncCallback(OnAsyncCallCompleted), operationContext);

                if (asyncResult.CompletedSynchronously)
                {
                    results = endOperationDelegate(asyncResult);
                }
            }
            catch (Exception excep)
            {
                error = excep;
            }

            // Because the error test comes first, asyncResult is not read when Begin threw and
            // left it null.
            if (error != null || asyncResult.CompletedSynchronously)
            {
                CompleteAsyncCall(operationContext, results, error);
            }
        }

        /// <summary>
        /// The method is static, so everything it needs travels in AsyncState as the
        /// AsyncOperationContext. Synchronously completed calls are skipped because InvokeAsync
        /// already ends and completes them, so the End delegate runs only once per call.
        /// </summary>
        [DebuggerStepThrough]
        private static void OnAsyncCallCompleted(IAsyncResult result)
        {
            if (result.CompletedSynchronously)
            {
                return;
            }

            var operationContext = (AsyncOperationContext)result.AsyncState;

            Exception error = null;
            object[] results = null;

            try
            {
                results = operationContext.EndDelegate(result);
            }
            catch (Exception excep)
            {
                error = excep;
            }

            // An error from the End delegate is reported through the same completion path instead
            // of escaping on the WCF callback thread.
            CompleteAsyncCall(operationContext, results, error);
        }

        /// <summary>
        /// With a callback, the results and error are posted to the captured context, which also
        /// ends the AsyncOperation. Without one, the operation is simply marked complete. Cancelled
        /// is always passed as false.
        /// </summary>
        [DebuggerStepThrough]
        private static void CompleteAsyncCall(AsyncOperationContext context, object[] results, Exception error)
        {
            if (context.CompletionCallback != null)
            {
                var e = new InvokeAsyncCompletedEventArgs(results, error, false, context.AsyncOperation.UserSuppliedState);
                context.AsyncOperation.PostOperationCompleted(context.CompletionCallback, e);
            }
            else
            {
                context.AsyncOperation.OperationCompleted();
            }
        }

        /// <summary>
        /// Carries the untyped results array alongside the error and user state from
        /// AsyncCompletedEventArgs. The On...Completed handlers copy these into typed event args.
        /// </summary>
        private sealed class InvokeAsyncCompletedEventArgs : AsyncCompletedEventArgs
        {
            private object[] results;

            [DebuggerStepThrough]
            public InvokeAsyncCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState)
                : base(error, cancelled, userState)
            {
                this.results = results;
            }

            public object[] Results { [DebuggerStepThrough] get { return this.results; } }
        }

        /// <summary>
        /// Passed as the IAsyncResult state, so the static completion methods can find the End
        /// delegate and where to post the result.
        /// </summary>
        private sealed class AsyncOperationContext
        {
            public AsyncOperation AsyncOperation;
            public EndOperationDelegate EndDelegate;
            public SendOrPostCallback CompletionCallback;

            [DebuggerStepThrough]
            internal AsyncOperationContext(AsyncOperation asyncOperation, EndOperationDelegate endDelegate, SendOrPostCallback completionCallback)
            {
                this.AsyncOperation = asyncOperation;
                this.EndDelegate = endDelegate;
                this.CompletionCallback = completionCallback;
            }
        }

        /// <summary>
        /// Both delegate shapes are shared by the three operations, so InvokeAsync handles all of
        /// them without knowing the request or response types.
        /// </summary>
        private delegate IAsyncResult BeginOperationDelegate(object[] inValues, AsyncCallback asyncCallback, object state);

        private delegate object[] EndOperationDelegate(IAsyncResult result);


        #endregion

    }

    #endregion
}
