/*
 * Implements the service client over the REST endpoint: each operation becomes an HTTP call to the
 * configured service URI plus "/rest/" and the method name, with settings read from the static
 * DSClient.Options on every call. Requests are written by DataContract serializers as JSON or XML,
 * chosen by the endpoint type, and responses are read back with the matching serializer. The JSON
 * reader adds a surrogate that turns date strings into UTC DateTime values. Blocking, Begin/End
 * and event-based calls all share GetRequestData and GetResponseData, and any transport or parse
 * failure is turned into a DSException by ToDSException.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Zalvizo.DswsApi
{
	internal sealed class DSServiceClient_Rest : IDSServiceClient
	{
		/// <summary>
		/// Every [DataContract] type in this namespace, handed to each serializer so that
		/// polymorphic members can be resolved. Generic type definitions are excluded because they
		/// cannot be serialized as such.
		/// </summary>
		private static readonly Type[] _knownTypesForSerialization;
		static DSServiceClient_Rest()
		{
			// If reflection over the assembly throws, the exception is swallowed and the field
			// stays null.
			try { 
				_knownTypesForSerialization = Assembly.GetExecutingAssembly().GetTypes().Where(x =>
					x.Namespace == "Zalvizo.DswsApi" && 
					x.GetCustomAttributes(typeof(DataContractAttribute), true).Any() && 
					!x.IsGenericTypeDefinition).ToArray();
			} catch(Exception) {}
		}
		
		/// <summary>
		/// Factory used in place of the constructor; the instance has no fields, so each call
		/// yields an independent client.
		/// </summary>
		public static IDSServiceClient Create()
		{
			return new DSServiceClient_Rest();
		}
		
		/// <summary>
		/// Nothing to release: each operation creates its own web client or request.
		/// </summary>
		void IDisposable.Dispose()
		{
		}
		
		public DSStringObjectKVPair[] Ping(DSStringObjectKVPair[] props)
		{
			// Ping is the only GET call. Its pairs are flattened into the query string, for
			// example Key "a"/Value 1 and Key "b"/Value "x" give "a=1;b=x", escaped as
			// "props=a%3D1%3Bb%3Dx". A null or empty array sends just "props=".
			return ExecuteRestMethod_HTTPGET<DSStringObjectKVPair[]>(DSClient.Options.EndPointType, "Ping",
				String.Format("props={0}", (props != null && props.Any()) ? 
					Uri.EscapeDataString(String.Join(";", props.Select(x => String.Format("{0}={1}", x.Key, x.Value)).ToArray())) : 
					String.Empty
				));
		}
		
		public DSGetTokenResponse GetToken(DSGetTokenRequest request)
		{
			return ExecuteRestMethod<DSGetTokenResponse>(DSClient.Options.EndPointType, "GetToken", request); 
		}
		
		public DSGetDataResponse GetData(DSGetDataRequest request)
		{	
			return ExecuteRestMethod<DSGetDataResponse>(DSClient.Options.EndPointType, "GetData", request); 
		}
		
		public DSGetDataBundleResponse GetDataBundle(DSGetDataBundleRequest request)
		{	
			return ExecuteRestMethod<DSGetDataBundleResponse>(DSClient.Options.EndPointType, "GetDataBundle", request); 
		}
		
		public IAsyncResult BeginGetToken(DSGetTokenRequest request, AsyncCallback callback, object asyncState)
		{
			return BeginExecuteRestMethod(DSClient.Options.EndPointType, "GetToken", request, callback ,asyncState);
		}		
	
		/// <summary>
		/// Carries the caller's callback and state together with the transport object and endpoint
		/// type. This lets the completion code find the request again and pick the right
		/// deserializer.
		/// </summary>
		private class WrappedState
		{
			public object OriginalState;
			/// <summary>
			/// Holds either an HttpWebRequest (Begin/End path) or a WebClient (event path). Only
			/// the property matching the stored type may be read, since the other cast throws.
			/// </summary>
			public object Client;
			public DSEndPointTypes EpType;
			public AsyncCallback OriginalCallback;
			
			public WebClient WebClient { 
				get { 
					return (WebClient)Client;
				}
			}
			
			public HttpWebRequest WebRequest {
				get {
					return (HttpWebRequest)Client;
				}
			}
			
			public WrappedState(AsyncCallback origCallback, object origState, HttpWebRequest client, DSEndPointTypes epType)
			{
				OriginalCallback = origCallback;
				OriginalState = origState;
				Client = client;
				EpType = epType;
			}
			
			public WrappedState(AsyncCallback origCallback, object origState, WebClient client, DSEndPointTypes epType)
			{
				OriginalCallback = origCallback;
				OriginalState = origState;
				Client = client;
				EpType = epType;
			}
			
			/// <summary>
			/// Passed to BeginGetResponse in place of the caller's callback, so the caller receives
			/// a WrappedAsyncResult that EndExecuteRestMethod can unwrap. With no original
			/// callback, completion is signalled only through the returned result.
			/// </summary>
			public void WrappedAsyncCallback(IAsyncResult result)
            {
                if (OriginalCallback != null)
                {
                    OriginalCallback(new WrappedAsyncResult(result));
                }
            }
		}

        // The .NET 3.5 SP1 (3.5 client) set AutomaticDecompression to DecompressionMethods.None by default in the HttpWebRequest class.
        // Because the web service doesn't support this since GZip Encoding was introduced in 4.5     
        // (http://msdn.microsoft.com/en-us/library/windows/desktop/ms751458%28v=vs.110%29.aspx) 
        // so this workaround should be used.
        private sealed class WebClient_WithCompression : WebClient
        {
            /// <summary>
            /// Applies the configured receive timeout and decompression to every request this
            /// WebClient creates. For example, a 30-second timeout becomes 30000 ms.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address) as HttpWebRequest;
                request.Timeout = (int)DSClient.Options.EndPointBehavior.ConnectionReceiveTimeout.TotalMilliseconds;
                request.AutomaticDecompression = DSClient.Options.EndPointBehavior.UseCompression ? DecompressionMethods.Deflate | DecompressionMethods.GZip : DecompressionMethods.None;
                return request;
            }
        }

		#region REST helpers
		/// <summary>
		/// Builds the endpoint URL and content type, and serializes reqObject when one is given.
		/// Any endpoint type other than RestJson is treated as XML. A null reqObject yields null
		/// bytes, which the GET path relies on because it only needs the URL and content type.
		/// </summary>
		private byte[] GetRequestData(DSEndPointTypes epType, string method, object reqObject, out string reqUrl, out string contentType)
		{
            reqUrl = DSClient.Options.Advanced.ServiceUri.GetHttpsUri() + "/rest/" + method;
			contentType = String.Format("application/{0}", epType == DSEndPointTypes.RestJson ? "json" : "xml");
            Byte[] result = null;
			
			if (reqObject != null) {
                using (MemoryStream stream = new MemoryStream())
                {
                    // The runtime type of reqObject is used rather than a declared type, so
                    // derived request types serialize with their own contract.
                    XmlObjectSerializer dsReqSerializer = epType != DSEndPointTypes.RestJson ?
                        new DataContractSerializer(reqObject.GetType(), _knownTypesForSerialization) :
                        (XmlObjectSerializer) new DataContractJsonSerializer(reqObject.GetType(), _knownTypesForSerialization);
                    dsReqSerializer.WriteObject(stream, reqObject);
                    result = stream.ToArray();
                }
            }
			
			return result;
		}
		
		// We need to use a custom surrogate for DSSymbolResponseValue
		// deserialization, because of bug in .NET (3.5 up to 4.x) which
		// is achieved with reading a DateTime value in json.
		private sealed class DataContractSurrogate : IDataContractSurrogate
		{
			private static readonly DataContractJsonSerializer _dateTimeDeserializer = new DataContractJsonSerializer(typeof(DateTime));

            /// <summary>
            /// Only DSSymbolResponseValue and DateTime[] are changed; every other object passes
            /// through unchanged.
            /// </summary>
            public object GetDeserializedObject(object obj, Type targetType)
			{
                if (targetType == typeof(DSSymbolResponseValue))
				{
					var sobj = (DSSymbolResponseValue)obj;
					// A scalar date still arrives as its raw "/Date(...)/" string because Value is
					// untyped, so it is converted here.
					if (sobj.Type == DSSymbolResponseValueType.DateTime && sobj.Value is string)
					{
						// as non array value
						sobj.Value = JSONStringToDateTime((string)sobj.Value);
					}
					
					else if (sobj.Type == DSSymbolResponseValueType.DateTimeArray)
					{
						// DateTime array
						sobj.Value = ((object[])sobj.Value).Select(x => 
						              JSONStringToDateTime((string)x)).ToArray();
					} 
					
					else if (sobj.Type == DSSymbolResponseValueType.ObjectArray)
					{
						// non strongly typed array -> check strings if they are dates
						sobj.Value = ((object[])sobj.Value).Select(x => 
		                              (x is string && IsJSONDateTimeString((string)x)) ? JSONStringToDateTime((string)x) : x).ToArray();
					}
				} else if (targetType == typeof(DateTime[])) {
					// Strongly typed date arrays are already parsed by the serializer and are only
					// normalized to UTC.
					return ((DateTime[])obj).Select(x => x.ToUniversalTime()).ToArray();
				}
				return obj;
			}

			public Type GetDataContractType(Type type)
			{
				return type;
			}

            public object GetObjectToSerialize(object obj, Type targetType)
			{
				return obj;
			}

			/// <summary>
			/// These members serve schema export and import, which plain deserialization never
			/// calls.
			/// </summary>
			public object GetCustomDataToExport(Type clrType, Type dataContractType) { throw new NotSupportedException(); }
			public object GetCustomDataToExport(System.Reflection.MemberInfo memberInfo, Type dataContractType) { throw new NotSupportedException(); }
			public void GetKnownCustomDataTypes(System.Collections.ObjectModel.Collection<Type> customDataTypes) { throw new NotSupportedException(); }
			public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData) { throw new NotSupportedException(); }
			public System.CodeDom.CodeTypeDeclaration ProcessImportedType(System.CodeDom.CodeTypeDeclaration typeDeclaration, System.CodeDom.CodeCompileUnit compileUnit) { throw new NotSupportedException(); }			
			
			/// <summary>
			/// Returns DateTime.MinValue when the string lacks the "/Date(" ... ")/" wrapping.
			/// Otherwise it rebuilds the escaped JSON form and lets the date serializer parse it.
			/// For example, "/Date(0)/" loses its final "/" and becomes the JSON literal
			/// "\/Date(0)\/", read as the Unix epoch in UTC.
			/// </summary>
			private DateTime JSONStringToDateTime(string val)
			{
				if (IsJSONDateTimeString(val))
                {
                    var toDeserialize = "\"\\" + val.Substring(0, val.Length - 1) + "\\/\"";
                    using (var msTemp = new MemoryStream(Encoding.UTF8.GetBytes(toDeserialize)))
					{
						var sdt = (DateTime)_dateTimeDeserializer.ReadObject(msTemp);
						return sdt.ToUniversalTime();
					}
				}
				return DateTime.MinValue;
			}
			
			private bool IsJSONDateTimeString(string val)
			{
				return val.StartsWith("/Date(") && val.EndsWith(")/");
			}
		}
		
		/// <summary>
		/// XML responses use the plain serializer. JSON responses allow int.MaxValue objects,
		/// ignore unknown extension data and apply the date surrogate.
		/// </summary>
		private TResp GetResponseData<TResp>(DSEndPointTypes epType, byte[] data)
		{
			var deserializer = epType != DSEndPointTypes.RestJson ?
				new DataContractSerializer (typeof(TResp), _knownTypesForSerialization) :
				(XmlObjectSerializer) new DataContractJsonSerializer(typeof (TResp), _knownTypesForSerialization, 
				                                                     int.MaxValue, true, new DataContractSurrogate (), 
				                                                     false);
			
			using (var msResponse = new MemoryStream(data))
			{
				return (TResp)deserializer.ReadObject (msResponse);
			}
		}
		
		
		private TResp ExecuteRestMethod_HTTPGET<TResp>(DSEndPointTypes epType, string method, string querystring)
		{
			string url;
			string contentType;
			GetRequestData(epType, method, null, out url, out contentType);
			
			// The "?" is appended even when the query string is empty.
			url = url + "?" + ((!String.IsNullOrEmpty(querystring)) ? querystring : String.Empty);
			byte[] data = null;
			
            // Disposing the WebClient after the download keeps the connection resources scoped to
            // this one call.
            using (var wc = new WebClient_WithCompression())
			{
				wc.Headers.Add(HttpRequestHeader.ContentType, contentType);
				if (DSClient.Options.EndPointBehavior.Proxy != null)
				{
					wc.Proxy = DSClient.Options.EndPointBehavior.Proxy;
				}
				try
				{
					data = wc.DownloadData(url);
				} catch (Exception e) {
					// The original exception is kept as the inner exception of the DSException.
					throw ToDSException (e, epType);
				}
			}
			
			if (method.Equals("Ping") && data.Length == 0)
			{
				// special Ping case, when the response couldn't be deserialized (e.g. versions mismatch), but the service
                // is ping-able (e.g. back to version up to 7.1 of DSWS client json/xml serializers doesn't tolerate
                // the existence of new KVPairs for anything)
				return default(TResp);
			}
			
			return GetResponseData<TResp>(epType, data);
		}		
		
		/// <summary>
		/// Blocking POST: WebClient.UploadData sends the serialized request and returns the whole
		/// response body, which is deserialized only after the client is disposed.
		/// </summary>
		private TResp ExecuteRestMethod<TResp>(DSEndPointTypes epType, string method, object reqObject)
		{	
			string url;
			string contentType;
			
			var dataToSend = GetRequestData(epType, method, reqObject, out url, out contentType);
			byte[] data = null;
						
            using (var wc = new WebClient_WithCompression())
			{
				wc.Headers.Add(HttpRequestHeader.ContentType, contentType);
				if (DSClient.Options.EndPointBehavior.Proxy != null) {
					wc.Proxy = DSClient.Options.EndPointBehavior.Proxy;
				}
				try
				{
					data = wc.UploadData(url, dataToSend);
				} catch (Exception e) {
					throw ToDSException (e, epType);
				}
			}
			
			return GetResponseData<TResp>(epType, data);
		}
		
		/// <summary>
		/// Event-based variant. Errors are never thrown to the caller; they reach the completed
		/// handler as a DSException inside the event args, with a default result.
		/// </summary>
		private void ExecuteRestMethodAsync<TResp>(DSEndPointTypes epType, string method, object reqObject, object userState, EventHandler<IDSServiceOpCompletedEventArgs<TResp>> completed)
		{
			string url;
			string contentType;
			
			var dataToSend = GetRequestData(epType, method, reqObject, out url, out contentType);
            // Not in a using block, because the client must outlive this method; the completion
            // handler disposes it through the WrappedState.
            var wc = new WebClient_WithCompression();
			wc.Headers.Add(HttpRequestHeader.ContentType, contentType);
			if (DSClient.Options.EndPointBehavior.Proxy != null) {
				wc.Proxy = DSClient.Options.EndPointBehavior.Proxy;
			}
            wc.UploadDataCompleted += (s, args) =>
            {
                var wrappedState = (WrappedState)args.UserState;
                IDSServiceOpCompletedEventArgs<TResp> parsedArgs = null;
                if (args.Error != null) {
                    parsedArgs = new IDSServiceOpCompletedEventArgs<TResp>(default(TResp), ToDSException(args.Error, wrappedState.EpType), false, userState);
                } else {
                    try {
                        parsedArgs = new IDSServiceOpCompletedEventArgs<TResp>(GetResponseData<TResp>(wrappedState.EpType, args.Result), null, false, wrappedState.OriginalState);
                    } catch (Exception e) {
                        parsedArgs = new IDSServiceOpCompletedEventArgs<TResp>(default(TResp), ToDSException(e, wrappedState.EpType), false, wrappedState.OriginalState);
                    }
                }
                // Disposed before the user handler runs, so the handler must not touch the
                // WebClient.
                wrappedState.WebClient.Dispose();
                if (completed != null) {
                    completed(this, parsedArgs);
                }
            };
			// WrappedState carries the WebClient and endpoint type into the handler, where the
			// caller's state is restored as OriginalState.
			wc.UploadDataAsync(new Uri(url), "POST", dataToSend, new WrappedState(null, userState, wc, epType));
		}
		
		/// <summary>
		/// For a WebException, reads the error body and tries to parse it as a DSFault to keep the
		/// service message and codes. If parsing fails, the raw body text becomes the message. If
		/// reading the body fails, including when there is no response, the plain exception message
		/// is used.
		/// </summary>
		private DSException ToDSException(Exception excep, DSEndPointTypes epType)
		{
			if (excep is WebException) {
				try {
					var faultData = StreamToBytes(((WebException)excep).Response.GetResponseStream());
					try {
						var fault = GetResponseData<DSFault>(epType, faultData);
						return new DSException(fault.Message, fault.Code, fault.SubCode, excep);
					} catch (Exception) {
						return new DSException(Encoding.UTF8.GetString(faultData), excep);
					}
				} catch (Exception) { }
			}
			return new DSException(excep.Message, excep);
		}
		#endregion

        #region BEGIN/END REST helpers
        /// <summary>
        /// Serializes the request and writes the body synchronously, so only the wait for the
        /// response is asynchronous. The request must be non-null, because its byte length sets
        /// ContentLength.
        /// </summary>
        private IAsyncResult BeginExecuteRestMethod(DSEndPointTypes epType, string method, object reqObject, AsyncCallback callback, object userState)
		{
			string url;
			string contentType;
			
			var dataToSend = GetRequestData(epType, method, reqObject, out url, out contentType);
			var webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            webRequest.AutomaticDecompression = DSClient.Options.EndPointBehavior.UseCompression ? DecompressionMethods.Deflate | DecompressionMethods.GZip : DecompressionMethods.None;
			
			if (DSClient.Options.EndPointBehavior.Proxy != null) {
				webRequest.Proxy = DSClient.Options.EndPointBehavior.Proxy;
			}

            webRequest.Method = "POST";
            webRequest.ContentType = contentType;
            webRequest.ContentLength = dataToSend.Length;

            using (var str = webRequest.GetRequestStream())
            {
                str.Write(dataToSend, 0, dataToSend.Length);
            }

			var wrappedState = new WrappedState(callback, userState, webRequest, epType);
            // The caller receives a WrappedAsyncResult over the same inner result that the
            // callback gets, so either can be passed to the End method.
            return new WrappedAsyncResult(webRequest.BeginGetResponse(new AsyncCallback(wrappedState.WrappedAsyncCallback), wrappedState));
		}
		
		/// <summary>
		/// Accepts only a WrappedAsyncResult produced by BeginExecuteRestMethod; any other
		/// IAsyncResult fails the cast.
		/// </summary>
		private TResp EndExecuteRestMethod<TResp>(IAsyncResult result)
		{
			var wrappedResult = (WrappedAsyncResult)result;
			
			byte[] response = null;
			WebResponse wr = null;
			
			try {
				wr = wrappedResult.WrappedState.WebRequest.EndGetResponse(wrappedResult.OriginalResult);
				// The body is buffered fully so that the response can be closed before
				// deserialization.
				response = StreamToBytes(wr.GetResponseStream());
			} catch (Exception e)
			{
				throw ToDSException(e, wrappedResult.WrappedState.EpType);
			} finally {
				// Errors while closing are ignored so that they cannot replace the primary
				// exception or result.
				try {
					if (wr != null) {
						wr.Close();
					}
				} catch(Exception) { }
			}					
			
			return GetResponseData<TResp>(wrappedResult.WrappedState.EpType, response);			
		}
		
		/// <summary>
		/// Copies the stream in 512-byte chunks until Read returns 0, and closes the stream even
		/// when reading fails.
		/// </summary>
		private byte[] StreamToBytes(Stream stream)
		{
			try {
				using (var memoryStream = new MemoryStream())
				{
					var buffer = new byte[512];
					int count;
					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						memoryStream.Write(buffer, 0, count);
					}
					return memoryStream.ToArray();
				}
			} finally {
				stream.Close();
			}
		}
		
		/// <summary>
		/// Adapts the HttpWebRequest result so that AsyncState exposes the caller's own state
		/// instead of the WrappedState, while waiting and completion flags come from the inner
		/// result.
		/// </summary>
		private sealed class WrappedAsyncResult : IAsyncResult
		{
			private IAsyncResult _origResult;
			
			public WrappedAsyncResult(IAsyncResult origResult)
			{
				_origResult = origResult;
			}
			
			public WrappedState WrappedState { 
				get { 
					// The inner result's AsyncState is the WrappedState passed to
					// BeginGetResponse.
					return (WrappedState)_origResult.AsyncState;
				}
			}
			
			public IAsyncResult OriginalResult { 
				get { 
					return _origResult;
				}
			}
			
			// IAsyncResult implementation
			object IAsyncResult.AsyncState { 
				get {
					return WrappedState.OriginalState;
				}
			}
			
			WaitHandle IAsyncResult.AsyncWaitHandle {
				get {
					return _origResult.AsyncWaitHandle;
				}
			}
			
			bool IAsyncResult.CompletedSynchronously {
				get {
					return _origResult.CompletedSynchronously;
				}
			}
			
			bool IAsyncResult.IsCompleted {
				get {
					return _origResult.IsCompleted;
				}
			}
		}
	
        #endregion

		#region IDSServiceClient Implementation

        public IAsyncResult BeginGetData(DSGetDataRequest request, AsyncCallback callback, object asyncState)
        {
            return BeginExecuteRestMethod(DSClient.Options.EndPointType, "GetData", request, callback, asyncState);
        }

        public DSGetDataResponse EndGetData(IAsyncResult result)
        {
            return EndExecuteRestMethod<DSGetDataResponse>(result);
        }

        public IAsyncResult BeginGetDataBundle(DSGetDataBundleRequest request, AsyncCallback callback, object asyncState)
        {
            return BeginExecuteRestMethod(DSClient.Options.EndPointType, "GetDataBundle", request, callback, asyncState);
        }

        public DSGetDataBundleResponse EndGetDataBundle(IAsyncResult result)
        {
            return EndExecuteRestMethod<DSGetDataBundleResponse>(result);
        }

	    #region Async API
		
        public DSGetTokenResponse EndGetToken(IAsyncResult result)
		{
		    return EndExecuteRestMethod<DSGetTokenResponse>(result);
		}
		
		public void GetTokenAsync(DSGetTokenRequest request, object userState)
		{
			// The event's current handlers are captured at this moment; subscribing after this
			// call does not receive this operation's completion.
			ExecuteRestMethodAsync<DSGetTokenResponse>(DSClient.Options.EndPointType, "GetToken", request, userState, GetTokenCompleted);
		}
		
		public event EventHandler<IDSServiceOpCompletedEventArgs<DSGetTokenResponse>> GetTokenCompleted;
		
		public void GetDataAsync(DSGetDataRequest request, object userState)
		{
			ExecuteRestMethodAsync<DSGetDataResponse>(DSClient.Options.EndPointType, "GetData", request, userState, GetDataCompleted);
		}
		
		public event EventHandler<IDSServiceOpCompletedEventArgs<DSGetDataResponse>> GetDataCompleted;
		
		public void GetDataBundleAsync(DSGetDataBundleRequest request, object userState)
		{
			ExecuteRestMethodAsync<DSGetDataBundleResponse>(DSClient.Options.EndPointType, "GetDataBundle", request, userState, GetDataBundleCompleted);
		}
		
		public event EventHandler<IDSServiceOpCompletedEventArgs<DSGetDataBundleResponse>> GetDataBundleCompleted;
		#endregion
		#endregion
	}
}
