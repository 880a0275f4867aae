/*
 * Declares the WCF contract the client calls: a ping, token retrieval, single data requests and
 * bundled data requests. Each operation comes in three forms. One is a blocking call that can fail
 * with a DSFault. Another is a Begin/End pair tied to the same wire operation through the Name on
 * the Begin method. The last is an event-based Async call that reports through a matching
 * Completed event. The known-type attributes let the internal enums travel inside messages whose
 * declared types do not name them.
 */
using System;
using System.ServiceModel;

namespace Zalvizo.DswsApi
{
	[ServiceContract( Namespace = NamespaceConstants.ServiceV1 )]
	[ServiceKnownType( typeof( DSFaultCodes ) )]
	[ServiceKnownType( typeof( DSInstrumentPropertyNames ) )]
	[ServiceKnownType( typeof( DSDataTypePropertyNames ) )]
	[ServiceKnownType( typeof( DSDateNames ) )]
	[ServiceKnownType( typeof( DSDateFrequencyNames ) )]

	internal interface IDSService
    {
        [OperationContract]
        [FaultContract(typeof(DSFault))]
        DSStringObjectKVPair[] Ping(DSStringObjectKVPair[] properties);
		
        #region Synchronous operations

        [OperationContract]
        [FaultContract( typeof( DSFault ) )]
        DSGetTokenResponse GetToken( DSGetTokenRequest request );

        [OperationContract]
        [FaultContract( typeof( DSFault ) )]
        DSGetDataResponse GetData( DSGetDataRequest request );

        [OperationContract]
        [FaultContract( typeof( DSFault ) )]
        DSGetDataBundleResponse GetDataBundle(DSGetDataBundleRequest request);

		#endregion

		#region Asynchronous operations

		#region GetToken
		/// <summary>
		/// Name maps this pair onto the GetToken operation, so the blocking and asynchronous forms
		/// share one wire operation. EndGetToken must receive the IAsyncResult that BeginGetToken
		/// returned.
		/// </summary>
		[OperationContract( AsyncPattern = true, Name = "GetToken" )]
		IAsyncResult BeginGetToken( DSGetTokenRequest request, AsyncCallback callback, object asyncState );

		DSGetTokenResponse EndGetToken( IAsyncResult result );
		#endregion

		#region GetData
		[OperationContract( AsyncPattern = true, Name = "GetData" )]
		IAsyncResult BeginGetData( DSGetDataRequest request, AsyncCallback callback, object asyncState );

		DSGetDataResponse EndGetData( IAsyncResult result );
		#endregion

        #region GetDataBundle
        [OperationContract(AsyncPattern = true, Name = "GetDataBundle")]
        IAsyncResult BeginGetDataBundle(DSGetDataBundleRequest request, AsyncCallback callback, object asyncState);

        DSGetDataBundleResponse EndGetDataBundle(IAsyncResult result);
        #endregion

		#endregion

		#region Asynchronous events
		/// <summary>
		/// These Async methods and events carry no operation contract attribute, so they are not
		/// service operations themselves.
		/// </summary>
		void GetTokenAsync( DSGetTokenRequest request, object userState );

		event EventHandler<IDSServiceOpCompletedEventArgs<DSGetTokenResponse>> GetTokenCompleted;

		void GetDataAsync( DSGetDataRequest request, object userState );

		event EventHandler<IDSServiceOpCompletedEventArgs<DSGetDataResponse>> GetDataCompleted;

        void GetDataBundleAsync(DSGetDataBundleRequest request, object userState);

        event EventHandler<IDSServiceOpCompletedEventArgs<DSGetDataBundleResponse>> GetDataBundleCompleted;

		#endregion
	}
}
