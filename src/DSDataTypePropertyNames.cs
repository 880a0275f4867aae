/*
 * Names the data type properties sent to the service, serialized by member name in the shared
 * contract namespace.
 */
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
	[DataContract( Namespace = NamespaceConstants.DataContractV1 )]
	internal enum DSDataTypePropertyNames
	{
		[EnumMember]		Scale,
		[EnumMember]		Currency,
		[EnumMember]		DecimalPlaces,
		[EnumMember]		ReturnName
	}
}
