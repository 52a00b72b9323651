/*
 * Tests the geometry helpers and the serialization of Unity math types. It covers a Bezier laid on
 * a straight line, matrix, plane and quaternion extensions, curve tangent modes and scaling, and a
 * write-then-read round trip through SerializationWriter and SerializationReader. Inputs are
 * chosen so every expected value can be worked out by hand.
 */
using System.IO;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;
using Xunit;
using BitArray = Drasario.Common.BitArray;

namespace Drasario.Tests.Common
{
	public class GeometryTests
	{
		static void Near(Vector3 expected, Vector3 actual)
		{
			// Vectors are compared by the length of their difference against 1e-4, because
			// rotations leave float residue that exact equality would reject.
			Assert.True((expected - actual).magnitude < 1e-4f, "expected " + expected + ", got " + actual);
		}

		// C4
		[Fact]
		public void BezierMatricesPlanesAndQuaternions()
		{
			// Evenly spaced control points on x make the cubic the straight line x = 3t. So t =
			// 0.5 gives 1.5, and the length is exactly 3 for any segment count. The point (1.5, 2,
			// 0) is nearest at t = 0.5, at squared distance 2² = 4.
			var bezier = new Bezier(Vector3.zero, new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0));
			Near(new Vector3(1.5f, 0, 0), bezier.GetPosition(0.5f));
			Assert.Equal(3f, bezier.ComputeLength(10), 4);
			float squaredDistance;
			Assert.Equal(0.5f, bezier.ComputeNearestTime(new Vector3(1.5f, 2, 0), out squaredDistance), 3);
			Assert.Equal(4f, squaredDistance, 3);

			Matrix4x4 matrix = Matrix4x4.identity;
			// A quarter turn about up takes forward to right. PostMultiplyVector skips the
			// translation, while PostMultiplyPoint3x4 adds (0, 1, 0) to give (1, 1, 0).
			// PreMultiplyPoint3x4 is expected to map that result back to forward.
			matrix.SetRotation(Quaternion.AngleAxis(90, Vector3.up));
			matrix.SetPosition(new Vector3(0, 1, 0));
			Near(Vector3.right, matrix.PostMultiplyVector(Vector3.forward));
			Near(new Vector3(1, 1, 0), matrix.PostMultiplyPoint3x4(Vector3.forward));
			Near(Vector3.forward, matrix.PreMultiplyPoint3x4(new Vector3(1, 1, 0)));
			// A half turn about the pivot (1, 0, 0) takes (2, 0, 0), one unit beyond the pivot, to
			// one unit before it: the origin.
			Near(Vector3.zero, Matrix4x4Extensions.RotateAround(new Vector3(1, 0, 0), Vector3.up, Constants.Pi).PostMultiplyPoint(new Vector3(2, 0, 0)));

			var plane = new Plane();
			// For a plane with the up normal through (0, 2, 0), distance is −dot(normal, point) =
			// −2. The closest point to (1, 5, 1) drops the 3 units along the normal.
			plane.Set(Vector3.up, new Vector3(0, 2, 0));
			Assert.Equal(-2f, plane.distance);
			Near(new Vector3(1, 2, 1), plane.GetClosestPlanePoint(new Vector3(1, 5, 1)));

			Quaternion rotation = Quaternion.identity;
			// This angle is in radians (Constants.Pi_2), while AngleAxis above takes degrees.
			rotation.SetRotation(Vector3.up, Constants.Pi_2);
			Near(Vector3.right, rotation * Vector3.forward);
		}

		[Fact]
		public void CurveTangentModesAndScaling()
		{
			var curve = new AnimationCurve();
			// The segment slopes are 2 (from 0 to 2 over one unit) and 3 (from 2 to 5). Key 1
			// takes 2 as its in-tangent and 3 as its out-tangent, the stepped key gets +∞, and
			// halfway along the first linear segment the value is 1.
			curve.AddKey(0, 0, CurveTangentMode.Linear);
			curve.AddKey(1, 2, CurveTangentMode.Linear);
			curve.AddKey(2, 5, CurveTangentMode.Stepped);
			curve.UpdateAllTangents();
			Assert.Equal(2f, curve.keys[0].outTangent);
			Assert.Equal(2f, curve.keys[1].inTangent);
			Assert.Equal(3f, curve.keys[1].outTangent);
			Assert.True(float.IsPositiveInfinity(curve.keys[2].inTangent));
			Assert.Equal(1f, curve.Evaluate(0.5f), 4);

			// Scaling values by 3 scales tangents as well: the maximum becomes 5·3 = 15 and key
			// 0's out-tangent 2·3 = 6. ScaleTime(2) then doubles the key times 0, 1, 2.
			curve.ScaleValue(3);
			Assert.Equal(15f, curve.GetMaxValue());
			Assert.Equal(6f, curve.keys[0].outTangent);
			curve.Set(1, 0f);
			Assert.Equal(0f, curve.Evaluate(0.5f), 4);
			curve.ScaleTime(2);
			Assert.Equal(new[] { 0f, 2f, 4f }, System.Array.ConvertAll(curve.keys, key => key.time));
		}

		// C7
		[Fact]
		public void MathTypesRoundTripThroughTheSurrogate()
		{
			Assert.Equal(Axis.Vertical, "vertical".ParseEnum<Axis>());
			var stream = new MemoryStream();
			var writer = new SerializationWriter(stream);
			long start = stream.Position;
			new Vector3(1, 2, 3).Serialize(writer);
			// A Vector3 takes 12 bytes, three 4-byte floats.
			Assert.Equal(12, stream.Position - start);
			new Color(0.1f, 0.2f, 0.3f, 0.4f).Serialize(writer);

			var curve = new AnimationCurve();
			curve.AddKey(new Keyframe(0, 1));
			curve.AddKey(new Keyframe(1, 3));
			curve.postWrapMode = WrapMode.Loop;
			var plane = new Plane();
			plane.Set(Vector3.up, new Vector3(0, -2, 0));
			Matrix4x4 matrix = Matrix4x4.TRS(new Vector3(1, 2, 3), Quaternion.AngleAxis(30, Vector3.up), Vector3.one);
			object[] values = { new Vector3(4, 5, 6), Quaternion.AngleAxis(45, Vector3.right), matrix, new BitArray(5),
				plane, new Bounds(Vector3.one, new Vector3(2, 4, 6)), curve };
			foreach (object value in values) writer.WriteObject(value);
			// UpdateHeader runs after the last write and before the stream is copied for the
			// reader, so the copy includes whatever it writes.
			writer.UpdateHeader();

			var reader = new SerializationReader(new MemoryStream(stream.ToArray()));
			Vector3 vector = Vector3.zero;
			// Reads must follow the write order: the vector, the color, then the objects in array
			// order.
			vector.Deserialize(reader);
			Near(new Vector3(1, 2, 3), vector);
			Color color = Color.black;
			ColorExtensions.Deserialize(ref color, reader);
			Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 0.4f), color);
			for (int i = 0; i < 6; i++) Assert.Equal(values[i], reader.ReadObject());
			// The curve is checked through its wrap mode, its value at 1 and its key count, not
			// through Assert.Equal.
			var read = (AnimationCurve)reader.ReadObject();
			Assert.Equal(WrapMode.Loop, read.postWrapMode);
			Assert.Equal(3f, read.Evaluate(1f));
			Assert.Equal(2, read.length);
		}
	}
}
