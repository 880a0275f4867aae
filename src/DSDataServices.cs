using System;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
    #region GetToken request/response

    /// <summary>
    /// DSGetTokenRequest
    /// </summary>
    [DataContract(Namespace = "http://service.example/client/V1/")]
    internal class DSGetTokenRequest
    {
        /// <summary>
        /// UserName
        /// </summary>
        [DataMember]
        public String UserName { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        [DataMember]
        public String Password { get; set; }

        /// <summary>
        /// Properties
        /// </summary>
        [DataMember]
        public DSStringObjectKVPair[] Properties { get; set; }
    }

    /// <summary>
    /// DSGetTokenResponse
    /// </summary>
    [DataContract(Namespace = "http://service.example/client/V1/")]
    internal class DSGetTokenResponse
    {
        /// <summary>
        /// TokenValue
        /// </summary>
        [DataMember]
        public String TokenValue { get; set; }

        /// <summary>
        /// TokenExpiry
        /// </summary>
        [DataMember]
        public DateTime TokenExpiry { get; set; }

        /// <summary>
        /// Properties
        /// </summary>
        [DataMember]
        public DSStringObjectKVPair[] Properties { get; set; }
    }
    #endregion

    #region GetData request/response

    /// <summary>
    /// DSGetDataRequest
    /// </summary>
    [DataContract(Namespace = "http://service.example/client/V1/")]
    internal class DSGetDataRequest
    {
        /// <summary>
        /// TokenValue
        /// </summary>
        [DataMember]
        public String TokenValue { get; set; }

        /// <summary>
        /// DataRequest
        /// </summary>
        [DataMember]
        public DSDataRequest DataRequest { get; set; }

        /// <summary>
        /// Properties
        /// </summary>
        [DataMember]
        public DSStringObjectKVPair[] Properties { get; set; }
    }

    /// <summary>
    /// DSGetDataResponse
    /// </summary>
    [DataContract(Namespace = "http://service.example/client/V1/")]
    internal class DSGetDataResponse
    {
        /// <summary>
        /// DataResponse
        /// </summary>
        [DataMember]
        public DSDataResponse DataResponse { get; set; }

        /// <summary>
        /// Properties
        /// </summary>
        [DataMember]
        public DSStringObjectKVPair[] Properties { get; set; }
    }
    #endregion

    #region GetDataBundle request/response

    /// <summary>
    /// DSGetDataBundleRequest
    /// </summary>
    [DataContract(Namespace = "http://service.example/client/V1/")]
    internal class DSGetDataBundleRequest
    {
        /// <summary>
        /// TokenValue
        /// </summary>
        [DataMember]
        public String TokenValue { get; set; }

        /// <summary>
        /// DataRequests
        /// </summary>
        [DataMember]
        public DSDataRequest[] DataRequests { get; set; }

        /// <summary>
        /// Properties
        /// </summary>
        [DataMember]
        public DSStringObjectKVPair[] Properties { get; set; }
    }


    /// <summary>
    /// DSDate
    /// </summary>
    [DataContract(Namespace = "http://service.example/client/V1/")]
    internal class DSDate
    {
        /// <summary>
        /// Start
        /// </summary>
        [DataMember]
        public String Start { get; set; }

        /// <summary>
        /// End
        /// </summary>
        [DataMember]
        public String End { get; set; }

        /// <summary>
        /// Frequency
        /// </summary>
        [DataMember]
        public String Frequency { get; set; }

        /// <summary>
        /// Kind
        /// </summary>
        [DataMember]
        public DSDateKind Kind { get; set; }
    }

    /// <summary>
    /// DSGetDataBundleResponse
    /// </summary>
    [DataContract(Namespace = "http://service.example/client/V1/")]
    internal class DSGetDataBundleResponse
    {
        /// <summary>
        /// DataResponses
        /// </summary>
        [DataMember]
        public DSDataResponse[] DataResponses { get; set; }

        /// <summary>
        /// Properties
        /// </summary>
        [DataMember]
        public DSStringObjectKVPair[] Properties { get; set; }
    }
    #endregion
}
