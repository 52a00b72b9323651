/*
 * Serialize and Deserialize create a new DtdSerializer on every call, so no serializer state
 * carries over between calls.
 */
namespace Drasario.Serialization {
    public class DtdSerializerCache {

        public static DtdSerializer Serializer {
            get { return new DtdSerializer(); }
        }

        public static T Deserialize<T>(byte[] content) where T : class {
            // This starts as null because T is a class; the result is whatever Deserialize leaves
            // in it through ref.
            T temp = default(T);
            DtdSerializerCache.Serializer.Deserialize<T>(content, ref temp);
            return temp;
        }

        public static byte[] Serialize<T>(T instance) where T : class {
            return DtdSerializerCache.Serializer.Serialize<T>(instance);
        }

    }

}
