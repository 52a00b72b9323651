/*
 * Lets the serialization library handle LinearMotionData by delegating to that type's own
 * Serialize and Deserialize. Serialize ignores any other type and Deserialize returns null for it,
 * which matches SupportsType accepting only LinearMotionData.
 */
using System;

using Drasario.Serialization;

namespace Drasario.Vehicle
{
    
    public class SerializationTypeSurrogate : IFastSerializationTypeSurrogate
    {
        private void SerializeLinearMotionData(SerializationWriter writer, LinearMotionData value)
        {
            value.Serialize(writer);
        }

        private LinearMotionData DeserializeLinearMotionData(SerializationReader reader)
        {
            var value = new LinearMotionData();
            value.Deserialize(reader);
            return value;
        }

        public bool SupportsType(Type type)
        {
            return type == typeof(LinearMotionData);
        }

        public void Serialize(SerializationWriter writer, object value)
        {
            if (value.GetType() == typeof(LinearMotionData))
                SerializeLinearMotionData(writer, (LinearMotionData)value);
        }

        public object Deserialize(SerializationReader reader, Type type)
        {
            if (type == typeof(LinearMotionData))
                return DeserializeLinearMotionData(reader);

            return null;
        }
    }
}
