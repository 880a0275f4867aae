/*
 * The stand-in's copies of the contracts that the client library sends and reads, with the same
 * names and namespaces (src/DSDataServices.cs, DataTypes.cs, DSDataRequest.cs, DSInstrument.cs,
 * KVPair.cs, DSSymbolResponseValue.cs and DSFault.cs).
 */
using System.Runtime.Serialization;

namespace DswsService
{
    static class Namespaces
    {
        public const string Service = "http://dsws.zalvizo.com/client/V1/";
        public const string Messages = "http://service.example/client/V1/";
    }

    [DataContract(Namespace = Namespaces.Service)]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(double[]))]
    [KnownType(typeof(object[]))]
    public class DSStringObjectKVPair
    {
        [DataMember] public string Key { get; set; }
        [DataMember] public object Value { get; set; }
    }

    [DataContract(Namespace = Namespaces.Service)]
    public class DSStringKVPair
    {
        [DataMember] public string Key { get; set; }
        [DataMember] public string Value { get; set; }
    }

    [DataContract(Namespace = Namespaces.Service)]
    public class DSFault
    {
        [DataMember] public string Message { get; set; }
        [DataMember] public string Code { get; set; }
        [DataMember] public string SubCode { get; set; }
    }

    [DataContract(Namespace = Namespaces.Service)]
    public enum DSDateKind
    {
        [EnumMember] Snapshot,
        [EnumMember] TimeSeries
    }

    [DataContract(Namespace = Namespaces.Service)]
    public enum DSSymbolResponseValueType
    {
        [EnumMember] Error,
        [EnumMember] Empty,
        [EnumMember] Bool,
        [EnumMember] Int,
        [EnumMember] DateTime,
        [EnumMember] Double,
        [EnumMember] String,
        [EnumMember] BoolArray,
        [EnumMember] IntArray,
        [EnumMember] DateTimeArray,
        [EnumMember] DoubleArray,
        [EnumMember] StringArray,
        [EnumMember] ObjectArray,
        [EnumMember] NullableBoolArray,
        [EnumMember] NullableIntArray,
        [EnumMember] NullableDateTimeArray,
        [EnumMember] NullableDoubleArray
    }

    [DataContract(Namespace = Namespaces.Service)]
    public class DSInstrument
    {
        [DataMember] public string Value { get; set; }
        [DataMember] public DSStringObjectKVPair[] Properties { get; set; }
    }

    [DataContract(Namespace = Namespaces.Service)]
    public class DSDataType
    {
        [DataMember] public string Value { get; set; }
        [DataMember] public DSStringObjectKVPair[] Properties { get; set; }
    }

    [DataContract(Namespace = Namespaces.Messages)]
    public class DSDate
    {
        [DataMember] public string Start { get; set; }
        [DataMember] public string End { get; set; }
        [DataMember] public string Frequency { get; set; }
        [DataMember] public DSDateKind Kind { get; set; }
    }

    [DataContract(Namespace = Namespaces.Service)]
    public class DSDataRequest
    {
        [DataMember] public DSInstrument Instrument { get; set; }
        [DataMember] public DSDataType[] DataTypes { get; set; }
        [DataMember] public DSDate Date { get; set; }
        [DataMember] public string Tag { get; set; }
    }

    [DataContract(Namespace = Namespaces.Service)]
    [KnownType(typeof(double[]))]
    public class DSSymbolResponseValue
    {
        [DataMember] public string Symbol { get; set; }
        [DataMember] public string Currency { get; set; }
        [DataMember] public object Value { get; set; }
        [DataMember] public DSSymbolResponseValueType Type { get; set; }
    }

    [DataContract(Namespace = Namespaces.Service)]
    public class DSDataTypeResponseValue
    {
        [DataMember] public string DataType { get; set; }
        [DataMember] public DSSymbolResponseValue[] SymbolValues { get; set; }
    }

    [DataContract(Namespace = Namespaces.Service)]
    public class DSDataResponse
    {
        [DataMember] public DateTime[] Dates { get; set; }
        [DataMember] public DSDataTypeResponseValue[] DataTypeValues { get; set; }
        [DataMember] public DSStringKVPair[] DataTypeNames { get; set; }
        [DataMember] public DSStringKVPair[] SymbolNames { get; set; }
        [DataMember] public DSStringObjectKVPair[] AdditionalResponses { get; set; }
        [DataMember] public string Tag { get; set; }
    }

    [DataContract(Namespace = Namespaces.Messages)]
    public class DSGetTokenRequest
    {
        [DataMember] public string UserName { get; set; }
        [DataMember] public string Password { get; set; }
        [DataMember] public DSStringObjectKVPair[] Properties { get; set; }
    }

    [DataContract(Namespace = Namespaces.Messages)]
    public class DSGetTokenResponse
    {
        [DataMember] public string TokenValue { get; set; }
        [DataMember] public DateTime TokenExpiry { get; set; }
        [DataMember] public DSStringObjectKVPair[] Properties { get; set; }
    }

    [DataContract(Namespace = Namespaces.Messages)]
    public class DSGetDataRequest
    {
        [DataMember] public string TokenValue { get; set; }
        [DataMember] public DSDataRequest DataRequest { get; set; }
        [DataMember] public DSStringObjectKVPair[] Properties { get; set; }
    }

    [DataContract(Namespace = Namespaces.Messages)]
    public class DSGetDataResponse
    {
        [DataMember] public DSDataResponse DataResponse { get; set; }
        [DataMember] public DSStringObjectKVPair[] Properties { get; set; }
    }

    [DataContract(Namespace = Namespaces.Messages)]
    public class DSGetDataBundleRequest
    {
        [DataMember] public string TokenValue { get; set; }
        [DataMember] public DSDataRequest[] DataRequests { get; set; }
        [DataMember] public DSStringObjectKVPair[] Properties { get; set; }
    }

    [DataContract(Namespace = Namespaces.Messages)]
    public class DSGetDataBundleResponse
    {
        [DataMember] public DSDataResponse[] DataResponses { get; set; }
        [DataMember] public DSStringObjectKVPair[] Properties { get; set; }
    }
}
