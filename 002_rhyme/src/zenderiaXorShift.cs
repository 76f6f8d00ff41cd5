namespace rhyme {
	/// <summary>
	/// Marsaglia's xorshift128. Floats take the top 24 bits of a step.
	/// </summary>
	public class zenderiaXorShift {
		private uint m_x = 123456789;
		private uint m_y = 362436069;
		private uint m_z = 521288629;
		private uint m_w = 88675123;

		/// <summary>
		/// The next raw 32-bit value.
		/// </summary>
		public uint GetUIntMax() {
			uint t = m_x ^ (m_x << 11);
			m_x = m_y;
			m_y = m_z;
			m_z = m_w;
			m_w = m_w ^ (m_w >> 19) ^ (t ^ (t >> 8));
			return m_w;
		}
		/// <summary>
		/// 0 &lt;= value &lt; n (0 when n is 0).
		/// </summary>
		public uint GetUInt(uint n) {
			return (uint)(((ulong)GetUIntMax() * n) >> 32);
		}
		/// <summary>
		/// 0 &lt;= value &lt; 1.
		/// </summary>
		public float GetFloat() {
			return (GetUIntMax() >> 8) * (1.0f / 16777216.0f);
		}
		/// <summary>
		/// Between 0 and max, max itself excluded; max may be negative.
		/// </summary>
		public float GetFloat(float max) {
			return GetFloat() * max;
		}
		/// <summary>
		/// -1 &lt;= value &lt; 1.
		/// </summary>
		public float GetFloatSymmetry() {
			return (GetUIntMax() >> 8) * (2.0f / 16777216.0f) - 1.0f;
		}
		/// <summary>
		/// -range &lt;= value &lt; range.
		/// </summary>
		public float GetFloatSymmetry(float range) {
			return GetFloatSymmetry() * range;
		}
	}
}
