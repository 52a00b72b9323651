using System;

namespace Drasario.Serialization
{
	/// <summary>
	/// Writes and reads the values of types the fast serializer does not know itself. A surrogate is
	/// registered in SerializationWriter.TypeSurrogates; the first one whose SupportsType is true
	/// handles the type, on write and on read.
	/// </summary>
	public interface IFastSerializationTypeSurrogate
	{
		bool SupportsType(Type type);

		void Serialize(SerializationWriter writer, object value);

		object Deserialize(SerializationReader reader, Type type);
	}
}
