/*
 * Bit flags for instrument properties: IsList is 1 and IsExpression is 2, so both together give 3.
 */
using System;

namespace Zalvizo.DswsApi
{
	[Flags]
	public enum DSInstrumentProperties : uint
	{
		None = 0,
		IsList = 1 << 0,
		IsExpression = 1 << 1
	}
}
