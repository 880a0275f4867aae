/*
 * Carries a fault's message, code and subcode as a serializable data contract whose setters are
 * reachable only inside this assembly.
 */
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
    [DataContract(Namespace=NamespaceConstants.DataContractV1)]
    public class DSFault
    {
        [DataMember]
        public string Message { get; internal set; }
        [DataMember]
        public string Code { get; internal set; }
        [DataMember]
        public string SubCode { get; internal set; }
    }
}
