/*
 * Quaternion helpers: a NaN check, binary serialization in w, x, y, z order that Deserialize must
 * mirror, local axes found by rotating unit vectors, rotation from an axis and a radian angle, and
 * normalization.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    public static class QuaternionExtensions
    {
        /// <summary>
        /// Only NaN is rejected; infinite or unnormalized components still pass.
        /// </summary>
        public static bool IsValid(this Quaternion quaternion)
        {
            return !float.IsNaN(quaternion.w) && !float.IsNaN(quaternion.x) && !float.IsNaN(quaternion.y) && !float.IsNaN(quaternion.z);
        }
        
        public static void Serialize(this Quaternion quaternion, SerializationWriter writer)
        {
            writer.Write(quaternion.w);
            writer.Write(quaternion.x);
            writer.Write(quaternion.y);
            writer.Write(quaternion.z);
        }

        /// <summary>
        /// This is a ref extension, so q.Deserialize(reader) overwrites the caller's quaternion
        /// rather than a copy.
        /// </summary>
        public static void Deserialize(this ref Quaternion quaternion, SerializationReader reader)
        {
            quaternion.w = reader.ReadSingle();
            quaternion.x = reader.ReadSingle();
            quaternion.y = reader.ReadSingle();
            quaternion.z = reader.ReadSingle();
        }

        public static Vector3 GetLocalXAxis(this Quaternion quaternion)
        {
            return quaternion * Vector3.right;
        }

        public static Vector3 GetLocalYAxis(this Quaternion quaternion)
        {
            return quaternion * Vector3.up;
        }

        public static Vector3 GetLocalZAxis(this Quaternion quaternion)
        {
            return quaternion * Vector3.forward;
        }

        /// <summary>
        /// Takes the angle in radians.
        /// </summary>
        public static void SetRotation(this ref Quaternion quaternion, Vector3 axis, float angle)
        {
            // Quaternion.AngleAxis expects degrees, hence the conversion: π/2 about Vector3.up
            // gives a 90-degree turn.
            quaternion = Quaternion.AngleAxis(angle*Constants.RadToDeg, axis);
        }

        /// <summary>
        /// Scales all four components by the inverse length, so (0, 0, 0, 2) becomes (0, 0, 0, 1).
        /// An all-zero quaternion gives NaN components.
        /// </summary>
        public static Quaternion GetNormalized(this Quaternion q)
        {
            float norm = 1f / Mathf.Sqrt(q.x*q.x + q.y*q.y + q.z*q.z + q.w*q.w);
            q.x *= norm;
            q.y *= norm;
            q.z *= norm;
            q.w *= norm;
            return q;
        }
    }
}
