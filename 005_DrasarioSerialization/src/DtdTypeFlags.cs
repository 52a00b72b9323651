using System;

namespace Drasario.Serialization
{
	/// <summary>
	/// What a DtdType is; stored in the type table as an int.
	/// </summary>
	[Flags]
	public enum DtdTypeFlags
	{
		None = 0,
		Interface = 1 << 0,
		Generic = 1 << 1,
		GenericDefinition = 1 << 2,
		GenericParameter = 1 << 3,
		ValueType = 1 << 4,
		Enum = 1 << 5,
		Primitive = 1 << 6,
		String = 1 << 7,
		Serializable = 1 << 8,
	}
}
