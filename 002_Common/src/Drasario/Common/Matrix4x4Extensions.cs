/*
 * Extends Unity's Matrix4x4 with serialization, arithmetic and frame helpers that treat columns 0,
 * 1 and 2 as the right, up and forward axes and column 3 as the position. The Post methods
 * multiply a column vector (M * v), and the Pre methods multiply a row vector (v * M), which for a
 * pure rotation undoes the Post result. The axis setters each write a single column, so
 * SetExactUpIdealForward, SetForward and SetLookAt use cross products to rebuild an orthogonal
 * frame. GetRotation, SetRotation and RotateAround convert between matrices and quaternions.
 */
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Common
{
	public static class Matrix4x4Extensions
	{
		/// <summary>
		/// Writes the sixteen entries row by row; Deserialize reads them back in the same order, so
		/// the two must change together.
		/// </summary>
		public static void Serialize(this Matrix4x4 matrix, SerializationWriter writer)
		{
			writer.Write(matrix.m00);
			writer.Write(matrix.m01);
			writer.Write(matrix.m02);
			writer.Write(matrix.m03);
			writer.Write(matrix.m10);
			writer.Write(matrix.m11);
			writer.Write(matrix.m12);
			writer.Write(matrix.m13);
			writer.Write(matrix.m20);
			writer.Write(matrix.m21);
			writer.Write(matrix.m22);
			writer.Write(matrix.m23);
			writer.Write(matrix.m30);
			writer.Write(matrix.m31);
			writer.Write(matrix.m32);
			writer.Write(matrix.m33);
		}

		public static void Deserialize(this ref Matrix4x4 matrix, SerializationReader reader)
		{
			matrix.m00 = reader.ReadSingle();
			matrix.m01 = reader.ReadSingle();
			matrix.m02 = reader.ReadSingle();
			matrix.m03 = reader.ReadSingle();
			matrix.m10 = reader.ReadSingle();
			matrix.m11 = reader.ReadSingle();
			matrix.m12 = reader.ReadSingle();
			matrix.m13 = reader.ReadSingle();
			matrix.m20 = reader.ReadSingle();
			matrix.m21 = reader.ReadSingle();
			matrix.m22 = reader.ReadSingle();
			matrix.m23 = reader.ReadSingle();
			matrix.m30 = reader.ReadSingle();
			matrix.m31 = reader.ReadSingle();
			matrix.m32 = reader.ReadSingle();
			matrix.m33 = reader.ReadSingle();
		}

		/// <summary>
		/// Entry (i, j) is row i of leftMatrix dotted with column j of rightMatrix, so on a column
		/// vector the result applies rightMatrix first.
		/// </summary>
		public static Matrix4x4 Multiply(this Matrix4x4 leftMatrix, Matrix4x4 rightMatrix)
		{
			var resultMatrix = new Matrix4x4();
			resultMatrix.m00 = leftMatrix.m00 * rightMatrix.m00 + leftMatrix.m01 * rightMatrix.m10 + leftMatrix.m02 * rightMatrix.m20 + leftMatrix.m03 * rightMatrix.m30;
			resultMatrix.m01 = leftMatrix.m00 * rightMatrix.m01 + leftMatrix.m01 * rightMatrix.m11 + leftMatrix.m02 * rightMatrix.m21 + leftMatrix.m03 * rightMatrix.m31;
			resultMatrix.m02 = leftMatrix.m00 * rightMatrix.m02 + leftMatrix.m01 * rightMatrix.m12 + leftMatrix.m02 * rightMatrix.m22 + leftMatrix.m03 * rightMatrix.m32;
			resultMatrix.m03 = leftMatrix.m00 * rightMatrix.m03 + leftMatrix.m01 * rightMatrix.m13 + leftMatrix.m02 * rightMatrix.m23 + leftMatrix.m03 * rightMatrix.m33;
			resultMatrix.m10 = leftMatrix.m10 * rightMatrix.m00 + leftMatrix.m11 * rightMatrix.m10 + leftMatrix.m12 * rightMatrix.m20 + leftMatrix.m13 * rightMatrix.m30;
			resultMatrix.m11 = leftMatrix.m10 * rightMatrix.m01 + leftMatrix.m11 * rightMatrix.m11 + leftMatrix.m12 * rightMatrix.m21 + leftMatrix.m13 * rightMatrix.m31;
			resultMatrix.m12 = leftMatrix.m10 * rightMatrix.m02 + leftMatrix.m11 * rightMatrix.m12 + leftMatrix.m12 * rightMatrix.m22 + leftMatrix.m13 * rightMatrix.m32;
			resultMatrix.m13 = leftMatrix.m10 * rightMatrix.m03 + leftMatrix.m11 * rightMatrix.m13 + leftMatrix.m12 * rightMatrix.m23 + leftMatrix.m13 * rightMatrix.m33;
			resultMatrix.m20 = leftMatrix.m20 * rightMatrix.m00 + leftMatrix.m21 * rightMatrix.m10 + leftMatrix.m22 * rightMatrix.m20 + leftMatrix.m23 * rightMatrix.m30;
			resultMatrix.m21 = leftMatrix.m20 * rightMatrix.m01 + leftMatrix.m21 * rightMatrix.m11 + leftMatrix.m22 * rightMatrix.m21 + leftMatrix.m23 * rightMatrix.m31;
			resultMatrix.m22 = leftMatrix.m20 * rightMatrix.m02 + leftMatrix.m21 * rightMatrix.m12 + leftMatrix.m22 * rightMatrix.m22 + leftMatrix.m23 * rightMatrix.m32;
			resultMatrix.m23 = leftMatrix.m20 * rightMatrix.m03 + leftMatrix.m21 * rightMatrix.m13 + leftMatrix.m22 * rightMatrix.m23 + leftMatrix.m23 * rightMatrix.m33;
			resultMatrix.m30 = leftMatrix.m30 * rightMatrix.m00 + leftMatrix.m31 * rightMatrix.m10 + leftMatrix.m32 * rightMatrix.m20 + leftMatrix.m33 * rightMatrix.m30;
			resultMatrix.m31 = leftMatrix.m30 * rightMatrix.m01 + leftMatrix.m31 * rightMatrix.m11 + leftMatrix.m32 * rightMatrix.m21 + leftMatrix.m33 * rightMatrix.m31;
			resultMatrix.m32 = leftMatrix.m30 * rightMatrix.m02 + leftMatrix.m31 * rightMatrix.m12 + leftMatrix.m32 * rightMatrix.m22 + leftMatrix.m33 * rightMatrix.m32;
			resultMatrix.m33 = leftMatrix.m30 * rightMatrix.m03 + leftMatrix.m31 * rightMatrix.m13 + leftMatrix.m32 * rightMatrix.m23 + leftMatrix.m33 * rightMatrix.m33;
			return resultMatrix;
		}

		/// <summary>
		/// Computes v * M: each result component is the vector dotted with one column, the same as
		/// multiplying by the transpose.
		/// </summary>
		public static Vector4 PreMultiplyVector(this Matrix4x4 matrix, Vector4 vector)
		{
			var resultVector = new Vector4();
			resultVector.x = matrix.m00 * vector.x + matrix.m10 * vector.y + matrix.m20 * vector.z + matrix.m30 * vector.w;
			resultVector.y = matrix.m01 * vector.x + matrix.m11 * vector.y + matrix.m21 * vector.z + matrix.m31 * vector.w;
			resultVector.z = matrix.m02 * vector.x + matrix.m12 * vector.y + matrix.m22 * vector.z + matrix.m32 * vector.w;
			resultVector.w = matrix.m03 * vector.x + matrix.m13 * vector.y + matrix.m23 * vector.z + matrix.m33 * vector.w;
			return resultVector;
		}

		public static Vector4 PostMultiplyVector(this Matrix4x4 matrix, Vector4 vector)
		{
			var resultVector = new Vector4();
			resultVector.x = matrix.m00 * vector.x + matrix.m01 * vector.y + matrix.m02 * vector.z + matrix.m03 * vector.w;
			resultVector.y = matrix.m10 * vector.x + matrix.m11 * vector.y + matrix.m12 * vector.z + matrix.m13 * vector.w;
			resultVector.z = matrix.m20 * vector.x + matrix.m21 * vector.y + matrix.m22 * vector.z + matrix.m23 * vector.w;
			resultVector.w = matrix.m30 * vector.x + matrix.m31 * vector.y + matrix.m32 * vector.z + matrix.m33 * vector.w;
			return resultVector;
		}

		/// <summary>
		/// The Vector3 overloads use only the upper-left 3x3 block, so translation and the bottom
		/// row are ignored, as suits directions.
		/// </summary>
		public static Vector3 PreMultiplyVector(this Matrix4x4 matrix, Vector3 vector)
		{
			var resultVector = new Vector3();
			resultVector.x = matrix.m00 * vector.x + matrix.m10 * vector.y + matrix.m20 * vector.z;
			resultVector.y = matrix.m01 * vector.x + matrix.m11 * vector.y + matrix.m21 * vector.z;
			resultVector.z = matrix.m02 * vector.x + matrix.m12 * vector.y + matrix.m22 * vector.z;
			return resultVector;
		}

		public static Vector3 PostMultiplyVector(this Matrix4x4 matrix, Vector3 vector)
		{
			var resultVector = new Vector3();
			resultVector.x = matrix.m00 * vector.x + matrix.m01 * vector.y + matrix.m02 * vector.z;
			resultVector.y = matrix.m10 * vector.x + matrix.m11 * vector.y + matrix.m12 * vector.z;
			resultVector.z = matrix.m20 * vector.x + matrix.m21 * vector.y + matrix.m22 * vector.z;
			return resultVector;
		}

		/// <summary>
		/// Removes the translation first, then applies the transposed 3x3; when that block is a
		/// pure rotation this inverts PostMultiplyPoint3x4. Example: with identity rotation and
		/// position (1, 2, 3), point (4, 4, 4) maps to (3, 2, 1).
		/// </summary>
		public static Vector3 PreMultiplyPoint3x4(this Matrix4x4 matrix, Vector3 point)
		{
			point.x -= matrix.m03;
			point.y -= matrix.m13;
			point.z -= matrix.m23;
			return matrix.PreMultiplyVector(point);
		}

		public static Vector3 PostMultiplyPoint3x4(this Matrix4x4 matrix, Vector3 point)
		{
			var resultPoint = matrix.PostMultiplyVector(point);
			resultPoint.x += matrix.m03;
			resultPoint.y += matrix.m13;
			resultPoint.z += matrix.m23;
			return resultPoint;
		}

		/// <summary>
		/// Adds the projective divide: the bottom row dotted with (point, 1) gives w, and the
		/// affine result is scaled by 1 / w; for an affine matrix w is 1.
		/// </summary>
		public static Vector3 PostMultiplyPoint(this Matrix4x4 matrix, Vector3 point)
		{
			var resultPoint = matrix.PostMultiplyPoint3x4(point);
			float factor = 1.0f / (matrix.m30 * point.x + matrix.m31 * point.y + matrix.m32 * point.z + matrix.m33);
			resultPoint = resultPoint * factor;
			return resultPoint;
		}

		/// <summary>
		/// Each scale component is the length of one of the first three columns, so it is never
		/// negative and a mirrored axis does not show up.
		/// </summary>
		public static Vector3 GetScale(this Matrix4x4 m)
		{
			return new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
		}

		public static Vector3 GetRight(this Matrix4x4 matrix)
		{
			return new Vector3(matrix.m00, matrix.m10, matrix.m20);
		}

		public static void SetRight(ref Matrix4x4 matrix, Vector3 right)
		{
			matrix.m00 = right.x;
			matrix.m10 = right.y;
			matrix.m20 = right.z;
		}

		/// <summary>
		/// Writes up exactly (normalized) and derives right and forward from idealForward so that
		/// all three are orthogonal. A zero idealForward leaves right and forward untouched. When
		/// idealForward is parallel to up the cross product vanishes, and the existing right column
		/// is reused to rebuild forward.
		/// </summary>
		public static void SetExactUpIdealForward(ref Matrix4x4 matrix, Vector3 up, Vector3 idealForward)
		{
			up.Normalize();
			SetUp(ref matrix, up);

			if (idealForward != Vector3.zero)
			{
				idealForward.Normalize();
				Vector3 right = Vector3Extensions.CrossProduct(up, idealForward);
				float rightMagnitude = right.magnitude;

				if (rightMagnitude > Mathf.Epsilon)
				{
					right = right / rightMagnitude;
					SetRight(ref matrix, right);
					SetForward(ref matrix, Vector3Extensions.CrossProduct(right, up).normalized);
				}
				else
				{
					SetForward(ref matrix, Vector3Extensions.CrossProduct(matrix.GetRight(), up).normalized);
				}
			}
		}

		public static Vector3 GetUp(this Matrix4x4 matrix)
		{
			return new Vector3(matrix.m01, matrix.m11, matrix.m21);
		}

		public static void SetUp(ref Matrix4x4 matrix, Vector3 up)
		{
			matrix.m01 = up.x;
			matrix.m11 = up.y;
			matrix.m21 = up.z;
		}

		public static Vector3 GetForward(this Matrix4x4 matrix)
		{
			return new Vector3(matrix.m02, matrix.m12, matrix.m22);
		}

		/// <summary>
		/// With the zero default for upToOrthogonalize, forward is written alone. Otherwise right
		/// and up are rebuilt around forward, falling back to the current right column when
		/// upToOrthogonalize is parallel to forward. Forward itself is stored as given, not
		/// normalized.
		/// </summary>
		public static void SetForward(ref Matrix4x4 matrix, Vector3 forward, Vector3 upToOrthogonalize = new Vector3())
		{
			matrix.m02 = forward.x;
			matrix.m12 = forward.y;
			matrix.m22 = forward.z;

			if (upToOrthogonalize != Vector3.zero)
			{
				Vector3 right = Vector3Extensions.CrossProduct(upToOrthogonalize, forward);
				float rightMagnitude = right.magnitude;

				if (rightMagnitude > Mathf.Epsilon)
				{
					right = right / rightMagnitude;
					SetRight(ref matrix, right);
					SetUp(ref matrix, Vector3Extensions.CrossProduct(forward, right).normalized);
				}
				else
				{
					SetUp(ref matrix, Vector3Extensions.CrossProduct(forward, matrix.GetRight()).normalized);
				}
			}
		}

		public static Vector3 GetPosition(this Matrix4x4 matrix)
		{
			return new Vector3(matrix.m03, matrix.m13, matrix.m23);
		}

		public static void SetPosition(this ref Matrix4x4 matrix, Vector3 position)
		{
			matrix.m03 = position.x;
			matrix.m13 = position.y;
			matrix.m23 = position.z;
		}

		public static void AddPosition(ref Matrix4x4 matrix, Vector3 position)
		{
			matrix.m03 += position.x;
			matrix.m13 += position.y;
			matrix.m23 += position.z;
		}

		/// <summary>
		/// Works on a copy, so the caller's matrix keeps its scale. Near-zero overall scale returns
		/// identity; for example, 0.01 on every axis gives a squared length of 0.0003. After scale
		/// is divided out, the forward column must be unit length within 0.001 or identity is
		/// returned. An up column off unit length is dropped, so LookRotation falls back to world
		/// up.
		/// </summary>
		public static Quaternion GetRotation(this Matrix4x4 m)
		{
			Vector3 scale = m.GetScale();

			if (scale.sqrMagnitude < 0.001f)
			{
				return Quaternion.identity;
			}

			m.m00 = m.m00 / scale.x;
			m.m10 = m.m10 / scale.x;
			m.m20 = m.m20 / scale.x;

			m.m01 = m.m01 / scale.y;
			m.m11 = m.m11 / scale.y;
			m.m21 = m.m21 / scale.y;

			m.m02 = m.m02 / scale.z;
			m.m12 = m.m12 / scale.z;
			m.m22 = m.m22 / scale.z;

			Vector3 zAxis = m.GetColumn(2);

			if (Mathf.Abs(zAxis.sqrMagnitude - 1.0f) > 0.001f)
			{
				return Quaternion.identity;
			}

			Vector3 yAxis = m.GetColumn(1);

			if (Mathf.Abs(yAxis.sqrMagnitude - 1.0f) > 0.001f)
			{
				return Quaternion.LookRotation(zAxis);
			}

			return Quaternion.LookRotation(zAxis, yAxis);
		}

		/// <summary>
		/// Writes only the 3x3 rotation block. Dividing by the quaternion's squared norm lets a
		/// non-unit quaternion still give a pure rotation: (0, 0, 0, 2) gives denom 0.25 and the
		/// identity block. Translation and the bottom row keep their values.
		/// </summary>
		public static void SetRotation(this ref Matrix4x4 matrix, Quaternion q)
		{
			var x2 = q.x.Square();
			var y2 = q.y.Square();
			var z2 = q.z.Square();
			var w2 = q.w.Square();

			var denom = 1 / (x2 + y2 + z2 + w2);

			matrix.m00 = (x2 - y2 - z2 + w2) * denom;
			matrix.m11 = (-x2 + y2 - z2 + w2) * denom;
			matrix.m22 = (-x2 - y2 + z2 + w2) * denom;

			var tempXY = q.x * q.y;
			var tempZW = q.z * q.w;
			matrix.m10 = 2.0f * (tempXY + tempZW) * denom;
			matrix.m01 = 2.0f * (tempXY - tempZW) * denom;

			var tempXZ = q.x * q.z;
			var tempYW = q.y * q.w;
			matrix.m20 = 2.0f * (tempXZ - tempYW) * denom;
			matrix.m02 = 2.0f * (tempXZ + tempYW) * denom;

			var tempYZ = q.y * q.z;
			var tempXW = q.x * q.w;
			matrix.m21 = 2.0f * (tempYZ + tempXW) * denom;
			matrix.m12 = 2.0f * (tempYZ - tempXW) * denom;
		}

		/// <summary>
		/// Composes rotation after the matrix's current rotation. Because GetRotation divides out
		/// scale and SetRotation writes unit columns, any scale in the matrix is lost.
		/// </summary>
		public static void Rotate(ref Matrix4x4 matrix, Quaternion rotation)
		{
			SetRotation(ref matrix, rotation * matrix.GetRotation());
		}

		/// <summary>
		/// Quaternion.AngleAxis takes degrees, so angle is scaled by Constants.RadToDeg before the
		/// call.
		/// </summary>
		public static Matrix4x4 RotateAround(Vector3 center, Vector3 rotationAxis, float angle)
		{
			var rotation = Quaternion.AngleAxis(angle * Constants.RadToDeg, rotationAxis);
			return RotateAround(center, rotation);
		}

		/// <summary>
		/// Builds T(center) * R * T(-center): a point is shifted so center sits at the origin,
		/// rotated, then shifted back. Example: center (1, 0, 0) and 180 degrees about Y take (2,
		/// 0, 0) to (1, 0, 0), then (-1, 0, 0), then (0, 0, 0).
		/// </summary>
		public static Matrix4x4 RotateAround(Vector3 center, Quaternion rotation)
		{
			var centeringMatrix = Matrix4x4.identity;
			SetPosition(ref centeringMatrix, -center);

			var rotationMatrix = Matrix4x4.identity;
			SetRotation(ref rotationMatrix, rotation);

			var uncenteringMatrix = Matrix4x4.identity;
			SetPosition(ref uncenteringMatrix, center);

			return uncenteringMatrix * rotationMatrix * centeringMatrix;
		}

        /// <summary>
        /// Right is world up crossed with zAxis (normalized), and up is zAxis crossed with right.
        /// These two, zAxis and position fill the first four columns, but the bottom row is
        /// untouched, so start from identity as Bezier.GetTransform does. zAxis is used as passed,
        /// so only a unit zAxis yields an orthonormal frame.
        /// </summary>
        public static void SetLookAt(ref Matrix4x4 m, Vector3 zAxis, Vector3 position)
		{
			Vector3 xAxis = Vector3.Cross(Vector3.up, zAxis).normalized;
			Vector3 yAxis = Vector3.Cross(zAxis, xAxis);

			m.m00 = xAxis.x;
			m.m10 = xAxis.y;
			m.m20 = xAxis.z;
			m.m01 = yAxis.x;
			m.m11 = yAxis.y;
			m.m21 = yAxis.z;
			m.m02 = zAxis.x;
			m.m12 = zAxis.y;
			m.m22 = zAxis.z;
			m.m03 = position.x;
			m.m13 = position.y;
			m.m23 = position.z;
		}
	}
}
