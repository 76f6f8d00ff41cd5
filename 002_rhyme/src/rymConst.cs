/*
 * Pi constants as floats, with aliases for pi, two pi and half pi.
 */
namespace rhyme {
	public static class rymConst {
		public const float PI = 3.14159265f;
		public const float M_PI = PI;
		public const float M_2PI = PI * 2.0f;
		public const float PI_X2 = M_2PI;
		public const float M_PI_2 = PI * 0.5f;
	}
}
