/*
 * A public frequency choice that includes None, plus a serialized set of single-letter frequency
 * names used in messages.
 */
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
	public enum DSDateFrequency
	{
		None,
		Daily,
		Monthly,
		Weekly,
		Quarterly,
		Yearly
	}

	/// <summary>
	/// The orders differ (Monthly comes before Weekly above, but W comes before M here), so map
	/// between these enums by name, not by integer value.
	/// </summary>
	[DataContract( Namespace = NamespaceConstants.DataContractV1 )]
	internal enum DSDateFrequencyNames
	{
		[EnumMember]		D,
		[EnumMember]		W,
		[EnumMember]		M,
		[EnumMember]		Q,
		[EnumMember]		Y
	}
}
