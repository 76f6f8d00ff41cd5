// A plain stand-in for Unity's math types (vectors, quaternion, colours, Mathf, Matrix4x4, Plane, Bounds),
// written for this project, not Unity's code. Unity's conventions: left-handed, degrees in Euler/AngleAxis,
// Euler applied Z then X then Y, column vectors (q * v rotates v; m * v transforms v).
using System;

namespace UnityEngine {
	public struct Vector2 {
		public float x;
		public float y;

		public Vector2(float x, float y) {
			this.x = x;
			this.y = y;
		}
		public static Vector2 zero { get { return new Vector2(0, 0); } }
		public static implicit operator Vector2(Vector3 v) {
			return new Vector2(v.x, v.y);
		}
		public override string ToString() {
			return string.Format("({0:F1}, {1:F1})", x, y);
		}
	}

	public struct Vector3 {
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}
		public Vector3(float x, float y) {
			this.x = x;
			this.y = y;
			this.z = 0;
		}
		public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 one { get { return new Vector3(1, 1, 1); } }
		public static Vector3 up { get { return new Vector3(0, 1, 0); } }
		public static Vector3 right { get { return new Vector3(1, 0, 0); } }
		public static Vector3 forward { get { return new Vector3(0, 0, 1); } }

		public float sqrMagnitude { get { return x * x + y * y + z * z; } }
		public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
		// Unity: vectors shorter than 1e-5 normalise to zero.
		public Vector3 normalized {
			get {
				float m = magnitude;
				return m > 1e-5f ? this / m : zero;
			}
		}
		public void Normalize() {
			this = normalized;
		}
		public void Set(float new_x, float new_y, float new_z) {
			x = new_x;
			y = new_y;
			z = new_z;
		}
		public static float Dot(Vector3 a, Vector3 b) {
			return a.x * b.x + a.y * b.y + a.z * b.z;
		}
		public static Vector3 Cross(Vector3 a, Vector3 b) {
			return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		}
		public static Vector3 Scale(Vector3 a, Vector3 b) {
			return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		}
		public static float Distance(Vector3 a, Vector3 b) {
			return (a - b).magnitude;
		}
		// t is clamped to 0..1, as Unity does.
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) {
			t = Mathf.Clamp01(t);
			return a + (b - a) * t;
		}
		public static Vector3 operator +(Vector3 a, Vector3 b) {
			return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		}
		public static Vector3 operator -(Vector3 a, Vector3 b) {
			return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		}
		public static Vector3 operator -(Vector3 a) {
			return new Vector3(-a.x, -a.y, -a.z);
		}
		public static Vector3 operator *(Vector3 a, float d) {
			return new Vector3(a.x * d, a.y * d, a.z * d);
		}
		public static Vector3 operator *(float d, Vector3 a) {
			return new Vector3(a.x * d, a.y * d, a.z * d);
		}
		public static Vector3 operator /(Vector3 a, float d) {
			return new Vector3(a.x / d, a.y / d, a.z / d);
		}
		// Unity: == is "nearly equal" (difference shorter than 1e-5); Equals is exact.
		public static bool operator ==(Vector3 a, Vector3 b) {
			return (a - b).sqrMagnitude < 9.99999944E-11f;
		}
		public static bool operator !=(Vector3 a, Vector3 b) {
			return !(a == b);
		}
		public override bool Equals(object other) {
			if (!(other is Vector3)) {
				return false;
			}
			var v = (Vector3)other;
			return x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
		}
		public override int GetHashCode() {
			return HashCode.Combine(x, y, z);
		}
		public override string ToString() {
			return string.Format("({0:F1}, {1:F1}, {2:F1})", x, y, z);
		}
	}

	public struct Vector4 {
		public float x;
		public float y;
		public float z;
		public float w;

		public Vector4(float x, float y, float z, float w) {
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}
	}

	public struct Quaternion {
		public float x;
		public float y;
		public float z;
		public float w;

		public Quaternion(float x, float y, float z, float w) {
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}
		public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

		public void Set(float new_x, float new_y, float new_z, float new_w) {
			x = new_x;
			y = new_y;
			z = new_z;
			w = new_w;
		}
		public void SetLookRotation(Vector3 view, Vector3 up) {
			this = LookRotation(view, up);
		}
		public static Quaternion AngleAxis(float angle, Vector3 axis) {
			axis.Normalize();
			float h = angle * Mathf.Deg2Rad * 0.5f;
			float s = (float)Math.Sin(h);
			return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
		}
		// Rotates z degrees around z, then x around x, then y around y.
		public static Quaternion Euler(float x, float y, float z) {
			return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
		}
		public static Quaternion Euler(Vector3 euler) {
			return Euler(euler.x, euler.y, euler.z);
		}
		public static Quaternion Inverse(Quaternion q) {
			float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
			if (n <= 0) {
				return q;
			}
			return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
		}
		public static Quaternion LookRotation(Vector3 forward) {
			return LookRotation(forward, Vector3.up);
		}
		// The rotation whose forward is forward and whose up is as close to up as it can be.
		// A zero forward gives identity; an up along forward picks another up.
		public static Quaternion LookRotation(Vector3 forward, Vector3 up) {
			forward = forward.normalized;
			if (forward.sqrMagnitude == 0) {
				return identity;
			}
			Vector3 right = Vector3.Cross(up, forward);
			if (right.sqrMagnitude < 1e-12f) {
				right = Vector3.Cross(Mathf.Abs(forward.y) < 0.9f ? Vector3.up : Vector3.forward, forward);
			}
			right.Normalize();
			up = Vector3.Cross(forward, right);
			// matrix columns right, up, forward -> quaternion
			float m00 = right.x, m01 = up.x, m02 = forward.x;
			float m10 = right.y, m11 = up.y, m12 = forward.y;
			float m20 = right.z, m21 = up.z, m22 = forward.z;
			float t = m00 + m11 + m22;
			Quaternion q;
			if (t > 0) {
				float s = (float)Math.Sqrt(t + 1) * 2;
				q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
			} else if (m00 > m11 && m00 > m22) {
				float s = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2;
				q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
			} else if (m11 > m22) {
				float s = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2;
				q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
			} else {
				float s = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2;
				q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
			}
			return q;
		}
		// lhs * rhs: rhs is applied first, then lhs.
		public static Quaternion operator *(Quaternion lhs, Quaternion rhs) {
			return new Quaternion(
				lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
				lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
				lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
				lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
		}
		public static Vector3 operator *(Quaternion q, Vector3 p) {
			float x2 = q.x * 2, y2 = q.y * 2, z2 = q.z * 2;
			float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
			float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
			float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
			return new Vector3(
				(1 - (yy + zz)) * p.x + (xy - wz) * p.y + (xz + wy) * p.z,
				(xy + wz) * p.x + (1 - (xx + zz)) * p.y + (yz - wx) * p.z,
				(xz - wy) * p.x + (yz + wx) * p.y + (1 - (xx + yy)) * p.z);
		}
		public override string ToString() {
			return string.Format("({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, z, w);
		}
	}

	public struct Color {
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a) {
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
		public Color(float r, float g, float b) : this(r, g, b, 1) {
		}
		public static Color white { get { return new Color(1, 1, 1, 1); } }
		public static Color black { get { return new Color(0, 0, 0, 1); } }
		public static Color clear { get { return new Color(0, 0, 0, 0); } }

		public static Color operator +(Color a, Color b) {
			return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
		}
		public static Color operator *(Color a, Color b) {
			return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
		}
		public static Color operator *(Color a, float d) {
			return new Color(a.r * d, a.g * d, a.b * d, a.a * d);
		}
		public static implicit operator Color(Vector4 v) {
			return new Color(v.x, v.y, v.z, v.w);
		}
		public override string ToString() {
			return string.Format("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
		}
	}

	public struct Color32 {
		public byte r;
		public byte g;
		public byte b;
		public byte a;

		public Color32(byte r, byte g, byte b, byte a) {
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
		public static implicit operator Color(Color32 c) {
			return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
		}
	}

	public static class Mathf {
		public const float PI = 3.14159274f;
		public const float Deg2Rad = PI / 180f;
		public const float Rad2Deg = 180f / PI;

		public static float Abs(float f) { return Math.Abs(f); }
		public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Min(float a, float b) { return a < b ? a : b; }
		public static float Max(float a, float b) { return a > b ? a : b; }
		public static int Min(int a, int b) { return a < b ? a : b; }
		public static int Max(int a, int b) { return a > b ? a : b; }
		public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
		public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
		public static float Clamp01(float v) { return Clamp(v, 0, 1); }
		// t is clamped to 0..1, as Unity does.
		public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
	}

	public struct Matrix4x4 {
		public float m00, m01, m02, m03;
		public float m10, m11, m12, m13;
		public float m20, m21, m22, m23;
		public float m30, m31, m32, m33;

		public static Matrix4x4 identity {
			get {
				var m = new Matrix4x4();
				m.m00 = m.m11 = m.m22 = m.m33 = 1;
				return m;
			}
		}
		// Translation * rotation * scale.
		public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) {
			var r = q * Vector3.right;
			var u = q * Vector3.up;
			var f = q * Vector3.forward;
			var m = new Matrix4x4();
			m.m00 = r.x * s.x; m.m01 = u.x * s.y; m.m02 = f.x * s.z; m.m03 = pos.x;
			m.m10 = r.y * s.x; m.m11 = u.y * s.y; m.m12 = f.y * s.z; m.m13 = pos.y;
			m.m20 = r.z * s.x; m.m21 = u.z * s.y; m.m22 = f.z * s.z; m.m23 = pos.z;
			m.m33 = 1;
			return m;
		}
		public Vector3 MultiplyPoint3x4(Vector3 p) {
			return new Vector3(
				m00 * p.x + m01 * p.y + m02 * p.z + m03,
				m10 * p.x + m11 * p.y + m12 * p.z + m13,
				m20 * p.x + m21 * p.y + m22 * p.z + m23);
		}
		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) {
			var m = new Matrix4x4();
			for (int i = 0; i < 4; i++) {
				for (int j = 0; j < 4; j++) {
					float v = 0;
					for (int k = 0; k < 4; k++) {
						v += a[i, k] * b[k, j];
					}
					m[i, j] = v;
				}
			}
			return m;
		}
		/// <summary>
		/// Private here, unlike Unity's public indexer. Any row * 4 + col outside 0..14 falls to
		/// the default case and reads or writes m33. For example, (5, 0) gives 20, and a negative
		/// index also lands there. Unity instead throws IndexOutOfRangeException for an index out
		/// of range.
		/// </summary>
		float this[int row, int col] {
			get {
				switch (row * 4 + col) {
				case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
				case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
				case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
				case 12: return m30; case 13: return m31; case 14: return m32; default: return m33;
				}
			}
			set {
				switch (row * 4 + col) {
				case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
				case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
				case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
				case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break;
				}
			}
		}
	}

	public struct Plane {
		public Vector3 normal;
		public float distance;

		public Plane(Vector3 inNormal, float d) {
			normal = inNormal.normalized;
			distance = d;
		}
		public Plane(Vector3 inNormal, Vector3 inPoint) {
			normal = inNormal.normalized;
			distance = -Vector3.Dot(normal, inPoint);
		}
		// Positive on the side the normal points to.
		public float GetDistanceToPoint(Vector3 point) {
			return Vector3.Dot(normal, point) + distance;
		}
	}

	public struct Bounds {
		public Vector3 center;
		public Vector3 size;

		public Bounds(Vector3 center, Vector3 size) {
			this.center = center;
			this.size = size;
		}
		public Vector3 extents { get { return size * 0.5f; } }
		public Vector3 min { get { return center - extents; } }
		public Vector3 max { get { return center + extents; } }
		public void Encapsulate(Vector3 point) {
			Vector3 lo = min, hi = max;
			lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
			hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
			center = (lo + hi) * 0.5f;
			size = hi - lo;
		}
		public override string ToString() {
			return string.Format("Center: {0}, Extents: {1}", center, extents);
		}
	}

	public static class GeometryUtility {
		// The six planes of the camera's view volume in world space, normals pointing inwards:
		// left, right, bottom, top, near, far.
		public static Plane[] CalculateFrustumPlanes(Camera camera) {
			var t = camera.transform;
			Vector3 pos = t.position, right = t.right, up = t.up, fwd = t.forward;
			var planes = new Plane[6];
			if (!camera.orthographic) {
				float tv = (float)Math.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
				float th = tv * camera.aspect;
				planes[0] = new Plane(right + fwd * th, pos);
				planes[1] = new Plane(-right + fwd * th, pos);
				planes[2] = new Plane(up + fwd * tv, pos);
				planes[3] = new Plane(-up + fwd * tv, pos);
			} else {
				float hh = camera.orthographicSize, hw = hh * camera.aspect;
				planes[0] = new Plane(right, pos - right * hw);
				planes[1] = new Plane(-right, pos + right * hw);
				planes[2] = new Plane(up, pos - up * hh);
				planes[3] = new Plane(-up, pos + up * hh);
			}
			planes[4] = new Plane(fwd, pos + fwd * camera.nearClipPlane);
			planes[5] = new Plane(-fwd, pos + fwd * camera.farClipPlane);
			return planes;
		}
	}
}
