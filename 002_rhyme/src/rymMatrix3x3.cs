using UnityEngine;

namespace rhyme {
	/// <summary>
	/// 3x3 rotation matrix; a struct, so layers copy it per particle. GetRotate(v) equals q * v for
	/// the quaternion q given to FromQuaternion.
	/// </summary>
	public struct rymMatrix3x3 {
		public float m00, m01, m02;
		public float m10, m11, m12;
		public float m20, m21, m22;

		/// <summary>
		/// The columns are q's rotated X, Y and Z axes. q must be unit length.
		/// </summary>
		public void FromQuaternion(ref Quaternion q) {
			float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
			float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
			float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
			m00 = 1.0f - 2.0f * (yy + zz);
			m01 = 2.0f * (xy - wz);
			m02 = 2.0f * (xz + wy);
			m10 = 2.0f * (xy + wz);
			m11 = 1.0f - 2.0f * (xx + zz);
			m12 = 2.0f * (yz - wx);
			m20 = 2.0f * (xz - wy);
			m21 = 2.0f * (yz + wx);
			m22 = 1.0f - 2.0f * (xx + yy);
		}
		/// <summary>
		/// out_vec = M * vec. Layers pass the same variable for both, so vec is read in full
		/// before out_vec is written.
		/// </summary>
		public void GetRotate(out Vector3 out_vec, ref Vector3 vec) {
			GetRotate(out out_vec, vec.x, vec.y, vec.z);
		}
		public void GetRotate(out Vector3 out_vec, float x, float y, float z) {
			float ox = m00 * x + m01 * y + m02 * z;
			float oy = m10 * x + m11 * y + m12 * z;
			float oz = m20 * x + m21 * y + m22 * z;
			out_vec.x = ox;
			out_vec.y = oy;
			out_vec.z = oz;
		}
	}
}
