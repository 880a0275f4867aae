using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// Public fault codes a service fault can carry. IDSService lists this enum as a known type so
    /// that replies can be deserialized.
    /// </summary>
    [DataContract(Namespace = NamespaceConstants.DataContractV1)]
	public enum DSFaultCodes
	{
        /// <summary>
        /// Undefined has the value 0, so it is what an unset field of this type holds.
        /// </summary>
        [EnumMember]
        Undefined,
        [EnumMember]
        InvalidCredentials,
        [EnumMember]
        InvalidToken,
        [EnumMember]
        InvalidArgument,
        [EnumMember]
        NotAuthorized,
        [EnumMember]
        ResponseTooLarge,
        [EnumMember]
        DataError
	}
}
