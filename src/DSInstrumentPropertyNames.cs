/*
 * Instrument property names serialized by member name in the shared contract namespace.
 */
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
	[DataContract( Namespace = NamespaceConstants.DataContractV1 )]
	internal enum DSInstrumentPropertyNames
	{
		[EnumMember]		IsList,
		[EnumMember]		IsExpression,
		[EnumMember]		IsSymbolSet,
		[EnumMember]		ReturnCurrency,
		[EnumMember]		ReturnName,
		/// <summary>
		/// The members before this one count from 0 to 4. This one is fixed at 6, so 5 is unused.
		/// </summary>
		[EnumMember]		ReturnNoDates = 6
	}
}
