using rhyme;
using UnityEngine;
using Xunit;

namespace Tests
{
	// zenderiaUtil.FastSqrt works through one shared overlay, which the layers played elsewhere use too.
	[Collection("Host")]
	public class UtilTests
	{
		// One case for each branch of the matrix-to-quaternion step: w, x, y and z largest.
		[Theory]
		[InlineData(0.3f, 1.1f, -0.7f)]
		[InlineData(3.0f, 0.2f, 2.9f)]
		[InlineData(-2.5f, -3.0f, 0.5f)]
		[InlineData(3.0f, 0.1f, 0.1f)]
		public void QuaternionZXYTurnsAVectorAsRotateZXYDoes(float z, float x, float y)
		{
			zenderiaSinCos.Init();
			var v = new Vector3(0.5f, -1.0f, 2.0f);
			var rotated = v;
			zenderiaUtil.RotateZXY(ref rotated, z, x, y);
			Quaternion q;
			zenderiaUtil.QuaternionZXY(out q, z, x, y);
			Vector3 byQ;
			zenderiaUtil.QuaternionRotate(out byQ, ref v, ref q);
			Assert.Equal(rotated.x, byQ.x, 2);
			Assert.Equal(rotated.y, byQ.y, 2);
			Assert.Equal(rotated.z, byQ.z, 2);
		}

		[Fact]
		public void CommentExamplesHold()
		{
			// CalcWayOfSpline: begin 0, end 2, middle 2 gives 3, and the spline then passes through middle at t = 0.5.
			var begin = new Vector3(0, 0, 0);
			var middle = new Vector3(2, 2, 2);
			var end = new Vector3(2, 2, 2);
			Vector3 way, half;
			zenderiaUtil.CalcWayOfSpline(out way, ref begin, ref middle, ref end);
			Assert.Equal(3.0f, way.x, 5);
			zenderiaUtil.CalcSpline(out half, ref begin, ref way, ref end, 0.5f);
			Assert.Equal(middle.y, half.y, 5);

			// ColorFade: begin_ratio 0.2 and ratio 0.1 lerp end→begin at 0.5; in between it holds begin.
			var b = new Color(1, 0, 0, 1);
			var e = new Color(0, 0, 1, 0);
			Color c;
			zenderiaUtil.ColorFade(out c, ref b, ref e, 0.2f, 0.8f, 0.1f);
			Assert.Equal(0.5f, c.r, 5);
			Assert.Equal(0.5f, c.b, 5);
			zenderiaUtil.ColorFade(out c, ref b, ref e, 0.2f, 0.8f, 0.5f);
			Assert.Equal(b, c);
			zenderiaUtil.ColorFade(out c, ref b, ref e, 0.2f, 0.8f, 0.9f);
			Assert.Equal(0.5f, c.a, 5);

			// SetFlags: flags_var 0b1010, flags 0b0101, mask 0b0011 gives 0b1001.
			int flags = 0b1010;
			zenderiaUtil.SetFlags(ref flags, 0b0101, 0b0011);
			Assert.Equal(0b1001, flags);
			uint uflags = 0b1010;
			zenderiaUtil.SetFlags(ref uflags, 0b0101u, 0b0011u);
			Assert.Equal(0b1001u, uflags);
		}

		[Fact]
		public void FastSqrtIsRoughlyTheSquareRoot()
		{
			// A rough root, within 10 %; the unsigned overlay matters from 4 up, where a signed sum overflows.
			Assert.InRange(zenderiaUtil.FastSqrt(100.0f), 9.0f, 11.0f);
		}

		[Fact]
		public void SinCosTablesFollowTheAngle()
		{
			zenderiaSinCos.Init();
			foreach (var r in new[] { 0.0f, 0.5f, Mathf.PI / 2, 2.5f, -1.2f, 7.0f }) {
				float s, co;
				zenderiaSinCos.Get(r, out s, out co);
				Assert.Equal(Mathf.Sin(r), s, 2);
				Assert.Equal(Mathf.Cos(r), co, 2);
				Assert.Equal(Mathf.Sin(r), zenderiaSinCos.Sin(r), 2);
				Assert.Equal(Mathf.Cos(r), zenderiaSinCos.Cos(r), 2);
			}
		}
	}
}
