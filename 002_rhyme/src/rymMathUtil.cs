/*
 * Holds two pi as a single-precision constant, named M_2PI.
 */
namespace rhyme {
	public static class rymMathUtil {
		public const float M_2PI = 3.14159265f * 2.0f;
	}
}
