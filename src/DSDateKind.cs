/*
 * A serialized choice between a snapshot request and a time series request.
 */
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
	[DataContract( Namespace = NamespaceConstants.DataContractV1 )]
	internal enum DSDateKind
	{
		[EnumMember]		Snapshot,
		[EnumMember]		TimeSeries
	}
}
