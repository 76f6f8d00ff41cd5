/*
 * Math and scene helpers for the effects. They include a 256-entry sine table with linear
 * interpolation for fast sin and cos, and ZXY Euler rotations applied to vectors or turned into
 * quaternions. There are also quaternion multiply, rotate and axis extraction, colour fades,
 * quadratic splines, recursive child deletion and masked flag updates. Every helper that calls
 * zenderiaSinCos.Get reads static tables, so zenderiaSinCos.Init has to run first;
 * zenderiaFX.InitFx calls it. Results are written through out or ref parameters.
 */
using UnityEngine;

namespace rhyme {
	public class zenderiaUtil {
		public static float FastSqrt(float f) {
			zenderiaBitKeep.instance.f = f;
			zenderiaBitKeep.instance.ui = (zenderiaBitKeep.instance.ui + 0x3f800000) >> 1;
			return zenderiaBitKeep.instance.f;
		}
		/// <summary>
		/// Rotates vec in place by z, then x, then y radians. The angles go through the lookup
		/// tables, so zenderiaSinCos.Init must have run first.
		/// </summary>
		public static void RotateZXY(ref Vector3 vec, float z, float x, float y) {
			float a, b, c, d;
			zenderiaSinCos.Get(z, out a, out b);
			zenderiaSinCos.Get(x, out c, out d);
			float e, f;
			zenderiaSinCos.Get(y, out e, out f);
			vec.Set(
				vec.x * (b * f + a * c * e) +
				vec.y * (- a * f + b * c * e) +
				vec.z * (d * e),
				vec.x * (a * d) +
				vec.y * (b * d) +
				vec.z * (- c),
				vec.x * (b * (- e) + a * c * f) +
				vec.y * (- a * (- e) + b * c * f) +
				vec.z * (d * f)
			);
		}
		/// <summary>
		/// Builds the same rotation matrix terms as RotateZXY, then converts them to a quaternion,
		/// branching on the largest diagonal term to avoid dividing by a small number. Example: all
		/// angles zero give the identity matrix, t = 4, w = 1 and x = y = z = 0.
		/// </summary>
		public static void QuaternionZXY(out Quaternion q, float z, float x, float y) {
			float a, b, c, d;
			zenderiaSinCos.Get(z, out a, out b);
			zenderiaSinCos.Get(x, out c, out d);
			float e, f;
			zenderiaSinCos.Get(y, out e, out f);

			var m00 = b * f + a * c * e;
			var m01 = a * d;
			var m02 = b * (-e) + a * c * f;
			var m10 = (- a) * f + b * c * e;
			var m11 = b * d;
			var m12 = (- a) * (- e) + b * c * f;
			var m20 = d * e;
			var m21 = - c;
			var m22 = d * f;

			var t = m00 + m11 + m22 + 1.0f;
			if (t >= 1.0f) {
				 // |w| > 1/2, may as well choose w > 1/2
				t = (float)Mathf.Sqrt(t);
				q.w = t * 0.5f;
				t = 0.5f / t;
				q.x = (m12 - m21) * t;
				q.y = (m20 - m02) * t;
				q.z = (m01 - m10) * t;
			} else {
				// The trace is negative here, so the quaternion is rebuilt from whichever of x, y
				// or z has the largest diagonal entry.
				if (m00 > m11 && m00 > m22) {
					t = (float)Mathf.Sqrt(m00 - m11 - m22 + 1.0f);
					q.x = t * 0.5f;
					t = 0.5f / t;
					q.y = (m10 + m01) * t;
					q.z = (m20 + m02) * t;
					q.w = (m12 - m21) * t;
				} else {
					if (m11 > m00 && m11 > m22) {
						t = (float)Mathf.Sqrt(m11 - m22 - m00 + 1.0f);
						q.y = t * 0.5f;
						t = 0.5f / t;
						q.z = (m21 + m12) * t;
						q.x = (m01 + m10) * t;
						q.w = (m20 - m02) * t;
					} else {
						t = (float)Mathf.Sqrt(m22 - m00 - m11 + 1.0f);
						q.z = t * 0.5f;
						t = 0.5f / t;
						q.x = (m02 + m20) * t;
						q.y = (m21 + m12) * t;
						q.w = (m01 - m10) * t;
					}
				}
			}
		}
		/// <summary>
		/// Uses Mathf instead of the tables, so this works before zenderiaSinCos.Init. t is 2cos(z)
		/// + 2, which is below 1 only when cos(z) &lt; -0.5.
		/// </summary>
		public static void QuaternionZ(out Quaternion q, float z) {
			float a = Mathf.Sin(z);
			float b = Mathf.Cos(z);

			var m00 = b;
			var m10 = a;
			var m01 = - a;
			var m11 = b;

			var t = m00 + m11 + 2.0f;
			if (t >= 1.0f) {
				 // |w| > 1/2, may as well choose w > 1/2
				t = (float)Mathf.Sqrt(t);
				q.w = t * 0.5f;
				t = 0.5f / t;
				q.z = (m10 - m01) * t;
			} else {
				// With m22 at 1, t becomes 2 - 2cos(z), which is above 1 on this branch.
				float m22 = 1.0f;
				t = (float)Mathf.Sqrt(m22 - m00 - m11 + 1.0f);
				q.z = t * 0.5f;
				t = 0.5f / t;
				q.w = (m10 - m01) * t;
			}
			q.x = 0.0f;
			q.y = 0.0f;
		}
		/// <summary>
		/// Standard axis-angle form, using the sine and cosine of half the angle from the tables;
		/// the result has unit length only when axis is unit length.
		/// </summary>
		public static void QuaternionInit(out Quaternion q, ref Vector3 axis, float rad) {
			float sn, cs;
			zenderiaSinCos.Get(rad * 0.5f, out sn, out cs);

			q.x = axis.x * sn;
			q.y = axis.y * sn;
			q.z = axis.z * sn;
			q.w = cs;
		}
		/// <summary>
		/// Expands q * v * conjugate(q). The conjugate stands in for the inverse, so q must be a
		/// unit quaternion.
		/// </summary>
		public static void QuaternionRotate(out Vector3 out_vec, ref Vector3 vec, ref Quaternion q) {
            var crossx = q.w * vec.x + q.y * vec.z - q.z * vec.y;
            var crossy = q.w * vec.y - q.x * vec.z + q.z * vec.x;
            var crossz = q.w * vec.z + q.x * vec.y - q.y * vec.x;
            var dot = -q.x * vec.x - q.y * vec.y - q.z * vec.z;
            out_vec.x = dot * -q.x + crossx * q.w + crossy * -q.z - crossz * -q.y;
            out_vec.y = dot * -q.y - crossx * -q.z + crossy * q.w + crossz * -q.x;
            out_vec.z = dot * -q.z + crossx * -q.y - crossy * -q.x + crossz * q.w;
        }
        /// <summary>
        /// q0 is overwritten with the Hamilton product q1 * q0, so q0's rotation is applied first.
        /// Locals hold every term before any field of q0 is written.
        /// </summary>
        public static void QuaternionMul(ref Quaternion q0, ref Quaternion q1) {
            var crossx = q1.w * q0.x + q1.x * q0.w + q1.y * q0.z - q1.z * q0.y;
            var crossy = q1.w * q0.y - q1.x * q0.z + q1.y * q0.w + q1.z * q0.x;
            var crossz = q1.w * q0.z + q1.x * q0.y - q1.y * q0.x + q1.z * q0.w;
            var dot = q1.w * q0.w - q1.x * q0.x - q1.y * q0.y - q1.z * q0.z;
            q0.w = dot;
            q0.x = crossx;
            q0.y = crossy;
            q0.z = crossz;
        }
        /// <summary>
        /// Rotates the unit X axis by q, which for a unit q is the first column of its rotation
        /// matrix; QuaternionUp and QuaternionForward do the same for Y and Z.
        /// </summary>
        public static void QuaternionRight(out Vector3 vec, ref Quaternion q) {
            vec.x = 1.0f - 2.0f * (q.y * q.y + q.z * q.z);
            vec.y = 2.0f * (q.x * q.y + q.z * q.w);
            vec.z = 2.0f * (q.x * q.z - q.y * q.w);
        }
        public static void QuaternionUp(out Vector3 vec, ref Quaternion q) {
            vec.x = 2.0f * (q.x * q.y - q.z * q.w);
            vec.y = 1.0f - 2.0f * (q.x * q.x + q.z * q.z);
            vec.z = 2.0f * (q.y * q.z + q.x * q.w);
        }
        public static void QuaternionForward(out Vector3 vec, ref Quaternion q) {
            vec.x = 2.0f * (q.x * q.z + q.y * q.w);
            vec.y = 2.0f * (q.y * q.z - q.x * q.w);
            vec.z = 1.0f - 2.0f * (q.x * q.x + q.y * q.y);
        }
		/// <summary>
		/// Linear congruential step in wrapping 32-bit arithmetic; the two 16-bit halves are then
		/// swapped, so the better-mixed high bits end up low.
		/// </summary>
		public static uint GetLCG(uint value) {
			uint f = value * 1103515245 + 12345;
			return (f >> 16) | (f << 16);
		}
		public static void ColorLerp(out Color out_color, ref Color begin_color, ref Color end_color, float ratio) {
			out_color.r = (end_color.r - begin_color.r) * ratio + begin_color.r;
			out_color.g = (end_color.g - begin_color.g) * ratio + begin_color.g;
			out_color.b = (end_color.b - begin_color.b) * ratio + begin_color.b;
			out_color.a = (end_color.a - begin_color.a) * ratio + begin_color.a;
		}
		/// <summary>
		/// Fades in from end to begin below begin_ratio, holds begin in between, and fades from
		/// begin to end above end_ratio. Example: with 0.2 and 0.8, ratio 0.1 and ratio 0.9 both
		/// give the midpoint of begin and end.
		/// </summary>
		public static void ColorFade(out Color out_color, ref Color begin, ref Color end, float begin_ratio, float end_ratio, float ratio) {
			if (begin_ratio > ratio) {
				ratio /= begin_ratio;
				ColorLerp(out out_color, ref end, ref begin, ratio);
			} else if (end_ratio < ratio) {
				ratio = (ratio - end_ratio) / (1.0f - end_ratio);
				ColorLerp(out out_color, ref begin, ref end, ratio);
			} else {
				out_color = begin;
			}
		}
		/// <summary>
		/// Compares squared distances, so no square root is needed; the radius bound is inclusive.
		/// </summary>
		public static bool NearEqual(ref Vector3 v0, ref Vector3 v1, float r) {
			float x = v0.x - v1.x;
			float y = v0.y - v1.y;
			float z = v0.z - v1.z;
			return (x*x + y*y + z*z <= r*r);
		}
		/// <summary>
		/// Quadratic Bézier: (1-t)² begin + 2t(1-t) middle + t² end; t3 holds t², not t³.
		/// </summary>
		public static void CalcSpline(out Vector3 out_vec, ref Vector3 begin, ref Vector3 middle, ref Vector3 end, float t) {
			float it = 1.0f - t;
			float it2 = it * it;
			float t2 = t * 2.0f;
			float t2i= t2 * it; 
			float t3 = t * t;

			out_vec.x = it2 * begin.x + t2i * middle.x + t3 * end.x;
			out_vec.y = it2 * begin.y + t2i * middle.y + t3 * end.y;
			out_vec.z = it2 * begin.z + t2i * middle.z + t3 * end.z;
		}
		/// <summary>
		/// Computes the control point that makes CalcSpline pass through middle at t = 0.5. The
		/// control point is the begin–end midpoint plus twice the offset from that midpoint to
		/// middle.
		/// </summary>
		public static void CalcWayOfSpline(out Vector3 out_vec, ref Vector3 begin, ref Vector3 middle, ref Vector3 end) {
			out_vec = begin;
			out_vec = out_vec + (end - begin) * 0.5f;
			out_vec = out_vec + (middle - out_vec) * 2.0f;
		}
		public static void DeleteChildren(GameObject game_object) {
			// Runs from the last child down, so the indices still to visit stay valid while
			// DestroyImmediate removes children; deletion is depth-first through DeleteObjects.
			for (int ii = game_object.transform.childCount - 1; ii >= 0;ii--) {
				DeleteObjects(game_object.transform.GetChild(ii).gameObject);
			}
		}
		public static void DeleteObjects(GameObject game_object) {
			DeleteChildren(game_object);
			GameObject.DestroyImmediate(game_object);
		}
		/// <summary>
		/// Only bits inside mask change. Example: with flags_var 1010, flags 0101 and mask 0011,
		/// the result is 1001.
		/// </summary>
		public static void SetFlags(ref int flags_var, int flags, int mask) {
			flags_var = (flags_var & ~mask) | (flags & mask);
		}
		public static void SetFlags(ref uint flags_var, uint flags, uint mask) {
			flags_var = (flags_var & ~mask) | (flags & mask);
		}
	}
	public struct zenderiaRectF {
		public float x;
		public float y;
		public float w;
		public float h;

		public zenderiaRectF(float x_, float y_, float w_, float h_) {
			x = x_;
			y = y_;
			w = w_;
			h = h_;
		}
	}

	public class zenderiaSinCos {
		/// <summary>
		/// ms_tbl0 holds 256 sine samples over one full period. ms_tbl1 holds each step's
		/// difference divided by 65536, ready to be multiplied by a 16-bit fraction.
		/// </summary>
		private static float[] ms_tbl0;
		private static float[] ms_tbl1;

		/// <summary>
		/// Runs once; later calls return at once because the table already exists.
		/// </summary>
		public static void Init() {
			if (ms_tbl0 != null) {
				return;
			}
			ms_tbl0 = new float[256];
			ms_tbl1 = new float[256];

			for (int ii = 0; ii < 256; ii++) {
				ms_tbl0[ii] = Mathf.Sin(ii / 256.0f * (float)(Mathf.PI * 2.0f));
			}
			for (int ii = 0; ii < 256; ii++) {
				// Addition binds before &, so the index is (ii+1)&255, and the last entry
				// interpolates towards the first.
				ms_tbl1[ii] = (float)(ms_tbl0[ii + 1 & 255] - ms_tbl0[ii]) / 0x10000;
			}
		}
		public static void Get(float r, out float sin, out float cos) {
			r = r * 0.159155f - (int)r;
			// The angle becomes 24-bit fixed point: the top 8 bits index the table and the low 16
			// bits are the interpolation fraction. The mask wraps any value, including a negative
			// one, into a single period.
			int i_r = (int)(r * 0x100 * 0x10000);// 256 * 65536
			i_r &= 0xffffff;	// 0x100 * 0x10000 - 1
			uint d = (uint)i_r & 0xffff;
			i_r >>= 16;

			sin = ms_tbl0[i_r] + ms_tbl1[i_r] * d;

			// 64 entries are a quarter of the 256-entry period, so reading sine a quarter turn
			// later gives the cosine; the fraction d from the sine index is reused.
			i_r += 0x40; i_r &= 0xff;
			cos = ms_tbl0[i_r] + ms_tbl1[i_r] * d;
		}
		public static float Sin(float r) {
			r = r * 0.159155f - (int)r;
			int i_r = (int)(r  * 0x100 * 0x10000);
			i_r &= 0xffffff;
			uint d = (uint)i_r & 0xffff;
			i_r >>= 16;
			return ms_tbl0[i_r] + ms_tbl1[i_r] * d;
		}
		public static float Cos(float r) {
			r = r * 0.159155f - (int)r;
			// Adds the quarter-period offset of 64 entries before masking, so the cosine wraps
			// exactly as the sine index does.
			int i_r = (int)(r  * 0x100 * 0x10000 + 0x40 * 0x10000);
			i_r &= 0xffffff;
			uint d = (uint)i_r & 0xffff;
			i_r >>= 16;
			return ms_tbl0[i_r] + ms_tbl1[i_r] * d;
		}
	}
}
