using System;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
	/// <summary>
	/// Additional helper methods for 3D-vector management. 
	/// </summary>
	public static class Vector3Extensions
	{
		/// <summary>
		/// Is the given vector valid, i.e. not NaN?
		/// </summary>
		public static bool IsValid( this Vector3 vector )
		{
			// Infinity passes this check; only NaN makes a vector invalid.
			return ( !float.IsNaN( vector.x ) &&
					 !float.IsNaN( vector.y ) &&
					 !float.IsNaN( vector.z ) );
		}
		
		/// <summary>
		/// Serialize the vector to the writer.
		/// </summary>
		public static void Serialize( this Vector3 vector, SerializationWriter writer )
		{
			writer.Write( vector.x );
			writer.Write( vector.y );
			writer.Write( vector.z );
		}
		
		/// <summary>
		/// Deserialize the vector from the reader.
		/// </summary>
		public static void Deserialize( this ref Vector3 vector, SerializationReader reader )
		{
			vector.x = reader.ReadSingle();
			vector.y = reader.ReadSingle();
			vector.z = reader.ReadSingle();
		}
	
		/// <summary>
		/// Gets the unit vector corresponding to the axis.
		/// </summary>
		public static Vector3 GetDirection( Axis axis )
		{
			// Axis.Count and any other value map to the zero vector.
			switch( axis )
			{
			case Axis.Lateral:
				return Vector3.right;
			case Axis.Vertical:
				return Vector3.up;
			case Axis.Longitudinal:
				return Vector3.forward;
			default:
				return Vector3.zero;
			}
		}

		/// <summary>
		/// Determines whether <paramref name="vectorA"/> is equal to <paramref name="vectorB"/>.
		/// </summary>
		public static bool IsEqualTo( this Vector3 vectorA, Vector3 vectorB, float epsilon )
		{
			// Each component is compared separately, so this is a box test, not a distance test.
			return ( Mathf.Abs( vectorA.x - vectorB.x ) <= epsilon && 
				 	 Mathf.Abs( vectorA.y - vectorB.y ) <= epsilon && 
				 	 Mathf.Abs( vectorA.z - vectorB.z ) <= epsilon );
		}
	
		/// <summary>
		/// Clamps a Vector3 between 0 and 1.
		/// </summary>
		public static Vector3 Clamp01( this Vector3 vector )
		{        
			return new Vector3( Mathf.Clamp01( vector.x ),
							    Mathf.Clamp01( vector.y ),
							    Mathf.Clamp01( vector.z ) );
		}
	
		/// <summary>
		/// Clamps a Vector3 between min and max.
		/// </summary>
		public static Vector3 Clamp( this Vector3 vector, Vector3 min, Vector3 max )
		{
			return new Vector3( Mathf.Clamp( vector.x, min.x, max.x ),
							    Mathf.Clamp( vector.y, min.y, max.y ),
							    Mathf.Clamp( vector.z, min.z, max.z ) );
		}
	
		/// <summary>
		/// Clamps a Vector3 between min and max.
		/// </summary>
		public static Vector3 Clamp( this Vector3 vector, float min, float max )
		{
			return new Vector3( Mathf.Clamp( vector.x, min, max ),
							    Mathf.Clamp( vector.y, min, max ),
							    Mathf.Clamp( vector.z, min, max ) );
		}
	
		/// <summary>
		/// Returns a vector with components x made equal to this.x mod length.x, equal to this.y mod length.y and so on.
		/// </summary>
		public static Vector3 Repeat( this Vector3 vector, Vector3 length )
		{
			// Mathf.Repeat wraps into [0, length), so -1 with length 4 gives 3.
			return new Vector3( Mathf.Repeat( vector.x, length.x ),
							    Mathf.Repeat( vector.y, length.y ),
							    Mathf.Repeat( vector.z, length.z ) );
		}
	
		/// <summary>
		/// Returns a vector with components x made equal to this.x mod length, equal to this.y mod length and so on.
		/// </summary>
		public static Vector3 Repeat( this Vector3 vector, float length )
		{
			return new Vector3( Mathf.Repeat( vector.x, length ),
							    Mathf.Repeat( vector.y, length ),
							    Mathf.Repeat( vector.z, length ) );
		}

		/// <summary>
		/// Returns this vector with components made absolute for each of them.
		/// </summary>
		public static Vector3 Absolute( this Vector3 vector )
		{
			return new Vector3( Mathf.Abs( vector.x ),
							    Mathf.Abs( vector.y ),
							    Mathf.Abs( vector.z ) );
		}

		/// <summary>
		/// Cross product of vectors A and B.
		/// </summary>
		public static Vector3 CrossProduct( this Vector3 vectorA, Vector3 vectorB )
		{
			return new Vector3( vectorA.y * vectorB.z - vectorA.z * vectorB.y,
							    vectorA.z * vectorB.x - vectorA.x * vectorB.z,
							    vectorA.x * vectorB.y - vectorA.y * vectorB.x );
		}
		
		
		/// <summary>
		/// Dot product of vectors A and B.
		/// </summary>
		public static float DotProduct( this Vector3 vectorA, Vector3 vectorB )
		{
			return vectorA.x * vectorB.x +
				   vectorA.y * vectorB.y +
				   vectorA.z * vectorB.z;
		}
		
		/// <summary>
		/// Inverse of the vector (1 / vector) 
		/// </summary>
		public static Vector3 GetInverse( this Vector3 vector )
		{
			return new Vector3( 1.0f / vector.x, 
								1.0f / vector.y, 
								1.0f / vector.z );
		}

		/// <summary>
		/// Divides a vector by an other.
		/// </summary>
		public static Vector3 DivideBy( this Vector3 vectorA, Vector3 vectorB )
		{
			return new Vector3( vectorA.x / vectorB.x, 
							    vectorA.y / vectorB.y, 
							    vectorA.z / vectorB.z );
		}
	
		/// <summary>
		/// Multiplies two vectors, component-wise.
		/// </summary>
		public static Vector3 Multiply( this Vector3 vectorA, Vector3 vectorB )
		{
			return new Vector3( vectorA.x * vectorB.x, 
							    vectorA.y * vectorB.y, 
							    vectorA.z * vectorB.z );
		}
		
		/// <summary>
		/// Squared distance between both vectors.
		/// </summary>
		public static float SqrDistance( this Vector3 vectorA, Vector3 vectorB )
		{
			return ( vectorB - vectorA ).sqrMagnitude;
		}
		
		/// <summary>
		/// Rotates the vector around an arbitrary rotation axis, by an angle, given in degrees.
		/// </summary>
		/// <param name="vector">Vector to be rotated; rotation is centered on (0,0,0).</param>
		/// <param name="rotationAxis">The rotation axis.</param>
		/// <param name="angleInDegree">The rotation angle, in degrees.</param>
		public static Vector3 Rotate( this Vector3 vector, Vector3 rotationAxis, float angleInDegree )
		{
			return Quaternion.AngleAxis( angleInDegree, rotationAxis ) * vector;
		}
		
		
		/// <summary>
		/// Rotates this point around the specified center point, given a rotation axis and an angle, in degrees.
		/// </summary>
		/// <returns>The rotated point.</returns>
		/// <param name="point">The point to be rotated.</param>
		/// <param name="center">The point of rotation.</param>
		/// <param name="rotationAxis">The rotation axis.</param>
		/// <param name="angleInDegree">The rotation angle, in degrees.</param>
		public static Vector3 OrbitAround( this Vector3 point, Vector3 center, Vector3 rotationAxis, float angleInDegree )
		{
			Vector3 offsetFromCenter = point - center;
			
			offsetFromCenter = Vector3Extensions.Rotate( offsetFromCenter, rotationAxis, angleInDegree );
			
			return center + offsetFromCenter;
		}
	
		/// <summary>
		/// Projects this vector on to this plane's coordinates.
		/// </summary>
		public static Vector3 ProjectOnPlane( this Vector3 vector, Vector3 planeNormal )
		{
			// The normal is normalized locally, so any non-zero length gives the same result; a
			// zero normal gives a zero projection and the vector is returned unchanged.
			planeNormal.Normalize();
			Vector3 projection = planeNormal * DotProduct( vector, planeNormal );
			
			return vector - projection;
		}
		
	
		/// <summary>
		/// Gets the (unsigned) angle between two vectors, given in radians.
		/// </summary>
		/// <returns>The angle.</returns>
		/// <param name="from">From.</param>
		/// <param name="to">To.</param>
		public static float GetAngle( this Vector3 from, Vector3 to )
		{
			// Expects unit vectors; the dot product is not normalized, only clamped so Acos never
			// returns NaN. (1,0,0) and (0,1,0) give pi/2.
			return Mathf.Acos( Mathf.Clamp( DotProduct( from, to ), -1.0f, 1.0f ) );
		}
		
	
		/// <summary>
		/// Gets the absolute angle between both vectors, in radians.
		/// </summary>
		/// <returns>The angle.</returns>
		/// <param name="from">From.</param>
		/// <param name="to">To.</param>
		public static float GetAbsoluteAngle( this Vector3 from, Vector3 to )
		{
			// Asin of the cross magnitude only covers 0..pi/2, so for unit inputs 45 and 135
			// degrees both give pi/4.
			return Mathf.Asin( CrossProduct( from, to ).magnitude );
		}
		
		/// <summary>
		/// Computes the magnitude of the vector.
		/// </summary>
		public static float ComputeMagnitude( this Vector3 vector )
		{
			return Mathf.Sqrt( DotProduct( vector, vector ) );
		}
		
		/// <summary>
		/// Computes the squared magnitude of the vector.
		/// </summary>
		public static float ComputeSqrMagnitude( this Vector3 vector )
		{
			return DotProduct( vector, vector );
		}
	
		/// <summary>
		/// Computes the normalized variant of the vector.
		/// </summary>
		public static Vector3 ComputeNormalized( this Vector3 vector )
		{
			// Below Mathf.Epsilon the zero vector is returned rather than dividing by a tiny
			// length.
			float sqrNorm = ComputeSqrMagnitude( vector );
			if ( sqrNorm > Mathf.Epsilon )
			{
				return vector / Mathf.Sqrt( sqrNorm );
			}
			return Vector3.zero;
		}
		
		/// <summary>
		/// Tries to get the angle between two vectors belonging to the plane
		/// oriented by <paramref name="rightHandRotationAxis"/>.
		/// </summary>
		/// <returns>
		/// <code>false</code> if one of the projection is too close
		/// to the rotation axis or if one of the vector is null.
		/// In this case, returns 0.
		/// </returns>
		public static bool TryGetAngle( this Vector3 from, Vector3 to, Vector3 rightHandRotationAxis, out float angle )
		{
			// An input nearly parallel to the axis, or zero, has no usable projection onto the
			// plane.
			const float e = 1.0e-6f;
			
			float kFrom = from.GetAbsoluteAngle( rightHandRotationAxis );
			float kTo = to.GetAbsoluteAngle( rightHandRotationAxis );	
			if (    kFrom < e
				 || kTo < e )
			{
				angle = 0.0f;
				return false;
			}			
			
			// The vectors may not be colinear, nor belong to the plane:
			from = ( from - rightHandRotationAxis * from.DotProduct( rightHandRotationAxis ) ).normalized;
			to = ( to - rightHandRotationAxis * to.DotProduct( rightHandRotationAxis ) ).normalized;		
		
			angle = from.GetAngle( to );
			
			// Get signed angle
			if ( CrossProduct( from, to ).DotProduct( rightHandRotationAxis ) < 0.0f )
			{
				angle = -angle;
			}
			
			return true;
		}

		/// <summary>
		/// Gets the angle between two vectors belonging to the plane
		/// oriented by <paramref name="rightHandRotationAxis"/>.
		/// </summary>
		/// <returns>
		/// Returns 0 if one of the projection is too close
		/// to the rotation axis or if one of the vector is null.
		/// </returns>
		public static float GetAngle( this Vector3 from, Vector3 to, Vector3 rightHandRotationAxis )
		{
			float angle;
			// The result of TryGetAngle is dropped; failure still yields 0.
			TryGetAngle( from, to, rightHandRotationAxis, out angle );

			return angle;
		}
		
		/// <summary>
		/// Tries to get the angle between a vector and a plane.
		/// </summary>
		public static bool TryGetAngleFromPlane( this Vector3 vector, Vector3 planeNormal,
									  			 out float angle, out Vector3 rightHandRotationAxis )
		{
			const float EPSILON = 1.0e-6f;
			
			// The cross product is both the zero test and the rotation axis between the vector and
			// its projection.
			rightHandRotationAxis = vector.CrossProduct( planeNormal );
			
			if ( rightHandRotationAxis.magnitude < EPSILON )
			{
				// Vector orthogonal to plane:
				angle = Mathf.Sign( vector.DotProduct( planeNormal ) ) * Constants.Pi_2;
				return false;
			}
			else
			{
				rightHandRotationAxis.Normalize();
				// Convert into proper angle:
				return vector.ProjectOnPlane( planeNormal ).normalized
							 .TryGetAngle( vector, rightHandRotationAxis, out angle );
			}
		}

		/// <summary>
		/// Converts to vector2 on the x and y coordinates.
		/// </summary>
		public static Vector2 ToVector2XY( this Vector3 vector )
		{
			return new Vector2( vector.x, vector.y );
		}
		
		/// <summary>
		/// Converts to vector2 on the x and z coordinates.
		/// </summary>
		public static Vector2 ToVector2XZ( this Vector3 vector )
		{
			return new Vector2( vector.x, vector.z );
		}
		
		/// <summary>
		/// Converts to vector2 on the y and z coordinates.
		/// </summary>
		public static Vector2 ToVector2YZ( this Vector3 vector )
		{
			return new Vector2( vector.y, vector.z );
		}	
	}
}
