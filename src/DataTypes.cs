/*
 * Defines the data contract types for requested data types and for the responses returned for
 * them. DSDataType pairs a name with optional properties, flattened into key/value pairs.
 * DSDataResponse holds one DSDataTypeResponseValue per data type, and each of those holds symbol
 * values. Both response levels offer a TryGet that searches linearly for the first exact name
 * match. Each level also has an indexer that throws DSException with the DataError code when
 * TryGet finds nothing.
 */
namespace Zalvizo.DswsApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract(Namespace = NamespaceConstants.DataContractV1)]
    public sealed class DSDataType
    {
        [DataMember]
        public string Value { get; internal set; }

        [DataMember]
        public DSStringObjectKVPair[] Properties { get; internal set; }

        internal DSDataType() { }

        public DSDataType(string name)
            : this(name, null)
        {
        }

        public DSDataType(string name, IDictionary<string, object> properties)
        {
            Value = name;

            // An empty dictionary leaves Properties null, the same as passing null.
            if (properties != null && properties.Any())
            {
                Properties = properties.Select(x => new DSStringObjectKVPair() { Key = x.Key, Value = x.Value }).ToArray();
            }
        }
    }

    [DataContract(Namespace = NamespaceConstants.DataContractV1)]
    public class DSDataResponse
    {
        [DataMember]
        public DateTime[] Dates { get; internal set; }

        [DataMember]
        public DSDataTypeResponseValue[] DataTypeValues { get; internal set; }

        [DataMember]
        public DSStringKVPair[] DataTypeNames { get; internal set; }

        [DataMember]
        public DSStringKVPair[] SymbolNames { get; internal set; }

        /// <summary>
        /// Indicate an additional response that has occured (such as missing datatypes/symbols)
        /// </summary>
        [DataMember]
        public DSStringObjectKVPair[] AdditionalResponses { get; internal set; }

        /// <summary>
        /// Value of Tag property in DSDataRequest
        /// </summary>
        [DataMember]
        public string Tag { get; internal set; }

        internal DSDataResponse() { }

        /// <summary>
        /// Delegates to TryGet, so a miss, including a null DataTypeValues array, becomes a
        /// DSException instead of a null result.
        /// </summary>
        public DSDataTypeResponseValue this[string datatype]
        {
            get
            {
                DSDataTypeResponseValue responseValue;
                if (!TryGet(datatype, out responseValue))
                {
                    throw new DSException(string.Format("The datatype '{0}' was not found in the response.", datatype), DSFaultCodes.DataError.ToString());
                }
                return responseValue;
            }
        }

        public bool TryGet(string datatype, out DSDataTypeResponseValue datatypeResponseValue)
        {
            datatypeResponseValue = null;
            if (DataTypeValues != null)
            {
                // String == is ordinal and case-sensitive, so "PI" does not match "pi". When a
                // data type name is duplicated, the first entry wins.
                datatypeResponseValue = DataTypeValues.FirstOrDefault(x => x.DataType == datatype);
            }
            // Returns false both when the array is null and when no entry matches.
            return datatypeResponseValue != null;
        }
    }

    [DataContract(Namespace = NamespaceConstants.DataContractV1)]
    public class DSDataTypeResponseValue
    {
        [DataMember]
        public string DataType { get; internal set; }

        [DataMember]
        public DSSymbolResponseValue[] SymbolValues { get; internal set; }

        /// <summary>
        /// Mirrors the data type indexer one level down. A chained lookup such as
        /// response["P"]["S"] throws at whichever level misses.
        /// </summary>
        public DSSymbolResponseValue this[string symbol]
        {
            get
            {
                DSSymbolResponseValue responseValue;
                if (!TryGet(symbol, out responseValue))
                {
                    throw new DSException(string.Format("The symbol '{0}' was not found in the response.", symbol), DSFaultCodes.DataError.ToString());
                }
                return responseValue;
            }
        }

        public bool TryGet(string symbol, out DSSymbolResponseValue symbolResponseValue)
        {
            symbolResponseValue = null;
            if (SymbolValues != null)
            {
                // Same matching rule as the data type search: ordinal, case-sensitive, first match
                // wins.
                symbolResponseValue = SymbolValues.FirstOrDefault(x => x.Symbol == symbol);
            }
            return symbolResponseValue != null;
        }
    }
}
