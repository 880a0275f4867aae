/*
 * A public serialized tag that says what a symbol response value holds. It can be an error,
 * nothing, a single scalar, a plain array, or an array whose elements may be null.
 */
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
    [DataContract( Namespace = NamespaceConstants.DataContractV1 )]
	public enum DSSymbolResponseValueType
	{
		[EnumMember]		Error,
		[EnumMember]		Empty,
		[EnumMember]		Bool,
		[EnumMember]		Int,
		[EnumMember]		DateTime,
		[EnumMember]		Double,
		[EnumMember]		String,
		[EnumMember]		BoolArray,
		[EnumMember]		IntArray,
		[EnumMember]		DateTimeArray,
		[EnumMember]		DoubleArray,
		[EnumMember]		StringArray,
		[EnumMember]		ObjectArray,
		[EnumMember]		NullableBoolArray,
		[EnumMember]		NullableIntArray,
		[EnumMember]		NullableDateTimeArray,
		[EnumMember]		NullableDoubleArray
	}
}
