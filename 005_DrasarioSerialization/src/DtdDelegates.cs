namespace Drasario.Serialization
{
	/// <summary>
	/// Handlers a DtdType or DtdField keeps to write, read and skip its values.
	/// </summary>
	public delegate void DtdWriteInstance(BinaryWriter stream, DtdType type, object data);

	public delegate void DtdReadInstance(BinaryReader stream, DtdType type, ref object data);

	public delegate void DtdSkipInstance(BinaryReader stream, DtdType type);

	public delegate void DtdWriteField(BinaryWriter stream, DtdField field, object container);

	public delegate void DtdReadField(BinaryReader stream, DtdField field, ref object container);
}
