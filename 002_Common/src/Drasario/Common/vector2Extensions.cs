/*
 * Vector2 helpers for Unity: NaN checks, polar angle difference, component-wise arithmetic,
 * rotation, widening to Vector3, and point-to-line and point-to-segment geometry, each a pure
 * function of its arguments.
 */
using UnityEngine;

namespace Drasario.Common
{
	public static class Vector2Extensions 
	{
		public static bool IsValid( this Vector2 vector )
		{
			return ( !float.IsNaN( vector.x ) && !float.IsNaN( vector.y ) );
        }

		/// <summary>
		/// Difference of the two polar angles in degrees, not wrapped: a at 170° and b at -170°
		/// gives -340, not 20.
		/// </summary>
		public static float GetSignedAngle( Vector2 a, Vector2 b )
		{
			return ( Mathf.Atan2( b.y, b.x )
				   - Mathf.Atan2( a.y, a.x ) ) * Mathf.Rad2Deg;
		}

		/// <summary>
		/// A zero component yields infinity rather than an exception.
		/// </summary>
		public static Vector2 GetInverse( this Vector2 vector )
		{
			return new Vector2( 1.0f / vector.x, 1.0f / vector.y );
		}

		public static Vector2 Multiply( this Vector2 vectorA, Vector2 vectorB )
		{
			return new Vector2( vectorA.x * vectorB.x, vectorA.y * vectorB.y );
		}

		public static Vector2 Divide( this Vector2 vectorA, Vector2 vectorB )
		{
			return new Vector2( vectorA.x / vectorB.x, vectorA.y / vectorB.y );
		}

		/// <summary>
		/// Counterclockwise rotation by radians; the struct parameter is a copy, so the caller's
		/// vector is unchanged.
		/// </summary>
		public static Vector2 Rotate( this Vector2 vector, float radian )
		{
			float s = Mathf.Sin( radian );
			float c = Mathf.Cos( radian );
			float oldX = vector.x;
			float oldY = vector.y;
			vector.x = ( c * oldX )
					 - ( s * oldY );
			vector.y = ( s * oldX )
					 + ( c * oldY );
			return vector;
		}
		
		public static Vector3 ToVector3XY0( this Vector2 vector )
		{
			return new Vector3( vector.x, vector.y, 0.0f );
		}
		
		public static Vector3 ToVector3XY1( this Vector2 vector )
		{
			return new Vector3( vector.x, vector.y, 1.0f );
		}


		public static Vector2 GetProjectedPointOnLine( Vector2 v1, Vector2 v2, Vector2 p )
		{
			// Get dot product of e1, e2
			Vector2 e1 = new Vector2( v2.x - v1.x, v2.y - v1.y );
			Vector2 e2 = new Vector2( p.x - v1.x, p.y - v1.y );
			float valDp = Vector2.Dot( e1, e2 );
			float len2 = e2.magnitude;

			if ( len2 <= 0 )
			{
				return v1;
			}

			float len1 = e1.magnitude;

			if ( len1 <= 0 )
			{
				return v1;
			}

			// The scalar reduces to dot(e1,e2)/|e1|, the signed distance along the infinite line,
			// not clamped to the segment: v1=(0,0), v2=(2,0), p=(1,1) gives 1 and the point (1,0).
			double projLength = ( ( valDp / ( len1 * len2 ) ) * len2 );
			double x = v1.x + projLength * e1.x / len1;
			double y = v1.y + projLength * e1.y / len1;

			// Convert the result back to float
			return new Vector2( (float)x, (float)y );
		}


		public static float GetPointSegmentDistance( Vector2 v1, Vector2 v2, Vector2 p )
		{
			// Vector v, w
			float vx = v2.x - v1.x;
			float vy = v2.y - v1.y;
			float wx;
			float wy;
	
			// the segment is reduced to a point
			if ( vx == 0.0f && vy == 0.0f )
			{
				wx = p.x - v1.x;
				wy = p.y - v1.y;
				return Mathf.Sqrt( wx * wx + wy * wy );
			}

			// projection t of w onto v
			float t = ( ( p.x - v1.x ) * vx + ( p.y - v1.y ) * vy )
					/ ( vx * vx + vy * vy );

			// A t outside [0,1] snaps to the nearer endpoint: v1=(0,0), v2=(2,0), p=(3,1) gives
			// t=1.5 and a distance to v2 of about 1.41.
			if ( t < 0.0f )
			{
				wx = p.x - v1.x;
				wy = p.y - v1.y;
			}
			else if ( t > 1.0f )
			{
				wx = p.x - v2.x;
				wy = p.y - v2.y;
			}
			else
			{
				wx = p.x - ( v1.x + t * vx );
				wy = p.y - ( v1.y + t * vy );
			}

			return Mathf.Sqrt( wx * wx + wy * wy );
		}	
	}
}
