/*
 * Bit flags for the request properties: each one asks the service to return a property with the
 * data, and they combine with "|".
 */
using System;

namespace Zalvizo.DswsApi
{
	[Flags]
	public enum DSDataRequestPropertyTypes : uint
	{
		None = 0,
		ReturnInstrumentExpandedName = 1 << 0,
		ReturnCurrency = 1 << 1,
		DontReturnDates = 1 << 2,
		ReturnDataTypeExpandedName = 1 << 3
	}
}
