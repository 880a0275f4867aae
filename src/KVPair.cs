/*
 * Defines a generic serializable key-value pair and two closed forms in the data-contract
 * namespace: string to string, and string to object.
 */
using System;
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
    [DataContract(Namespace=NamespaceConstants.DataContractV1)]
    public class KVPair<K, V>
    {
        [DataMember]
        public K Key { get; set; }
        [DataMember]
        public V Value { get; set; }
    }

    /// <summary>
    /// The known types let the object value carry any listed scalar or nullable array through
    /// serialization.
    /// </summary>
    [DataContract(Namespace = NamespaceConstants.DataContractV1)]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(int[]))]
    [KnownType(typeof(DateTime[]))]
    [KnownType(typeof(double[]))]
    [KnownType(typeof(bool[]))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(DateTime?[]))]
    [KnownType(typeof(int?[]))]
    [KnownType(typeof(double?[]))]
    [KnownType(typeof(bool?[]))]
    public class DSStringObjectKVPair : KVPair<string, object>
    {
    }

    /// <summary>
    /// Both key and value are strings, so no known types are needed.
    /// </summary>
    [DataContract(Namespace = NamespaceConstants.DataContractV1)]
    public class DSStringKVPair : KVPair<string, string>
    {
    }
}
