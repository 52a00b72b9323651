/*
 * Plane helpers that use Unity's convention: a point p lies on the plane when dot(normal, p) +
 * distance = 0.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Drasario.Common
{
    public static class PlaneExtensions
    {
        /// <summary>
        /// Chooses distance so that point satisfies the plane equation: normal (0, 1, 0) through
        /// (0, 3, 0) gives distance -3.
        /// </summary>
        public static void Set(this ref Plane plane, Vector3 normal, Vector3 point)
        {
            plane.normal = normal;
            plane.distance = -normal.DotProduct(point);
        }

        /// <summary>
        /// For a unit normal this is the point of the plane nearest the origin: (0, 1, 0) with
        /// distance -3 gives (0, 3, 0).
        /// </summary>
        public static Vector3 GetPseudoOrigin(this Plane plane)
        {
            return plane.normal*-plane.distance;
        }

        public static Vector3 GetClosestPlanePoint(this Plane plane, Vector3 inPoint)
        {
            var distanceToPoint = plane.GetDistanceToPoint(inPoint);
            return inPoint - distanceToPoint*plane.normal;
        }

        /// <summary>
        /// The point is still computed when Raycast returns false: it is the ray origin for a
        /// parallel ray, or a point behind the origin when the plane lies behind the ray.
        /// </summary>
        public static Vector3 GetProjectedPoint(this Plane plane, Ray ray, out bool rayTouched)
        {
            float distanceInRayDirection;
            rayTouched = plane.Raycast(ray, out distanceInRayDirection);
            return ray.GetPoint(distanceInRayDirection);
        }

        /// <summary>
        /// Divides the normal and the distance by the normal's length, which keeps the same plane:
        /// (0, 2, 0) with 4 becomes (0, 1, 0) with 2. A zero normal yields non-finite values.
        /// </summary>
        public static Plane ComputeNormalized(this Plane plane)
        {
            float norm = plane.normal.magnitude;
            plane.normal = plane.normal/norm;
            plane.distance = plane.distance/norm;
            return plane;
        }
    }
}
