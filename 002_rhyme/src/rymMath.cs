/*
 * Pi-based constants; TAU equals PI2, and DEG_RAD turns degrees into radians.
 */
namespace rhyme {
	public static class rymMath {
		public const float PI = 3.14159265f;
		public const float PI2 = PI * 2.0f;
		public const float TAU = PI2;
		public const float HALF_PI = PI * 0.5f;
		public const float DEG_RAD = PI / 180.0f;
	}
}
