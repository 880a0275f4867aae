/*
 * The named dates that can be sent to the service. Each member is serialized by its own name in
 * the shared data contract namespace.
 */
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
	[DataContract( Namespace = NamespaceConstants.DataContractV1 )]
	internal enum DSDateNames
	{
		[EnumMember]		BDATE,
		[EnumMember]		SWDATE,
		[EnumMember]		SMDATE,
		[EnumMember]		SQDATE,
		[EnumMember]		SYDATE,
		[EnumMember]		TIME,
		[EnumMember]		LATESTDATE,
		[EnumMember]		DEFAULTDATE,

		[EnumMember]		TODAY,
		[EnumMember]		YRE,
		[EnumMember]		MTE,
		[EnumMember]		QTE,
		[EnumMember]		WKE,
	}
}
