using System.Runtime.InteropServices;

namespace rhyme {
	/// <summary>
	/// A float and a uint over the same four bytes, so the bits of a float can be read as an
	/// integer (zenderiaUtil.FastSqrt). ui must be unsigned so that the shift is logical.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct zenderiaBitKeep {
		[FieldOffset(0)]
		public float f;
		[FieldOffset(0)]
		public uint ui;

		public static zenderiaBitKeep instance;
	}
}
