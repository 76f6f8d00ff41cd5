namespace rhyme {
	/// <summary>
	/// The name the effects use for zenderiaUtil, plus the constants they read from it.
	/// </summary>
	public class rymUtil : zenderiaUtil {
		public const float PI = 3.14159265f;
		public const float kPI = PI;
		public const float PI2 = PI * 2.0f;
		public const float TWO_PI = PI2;
		public const float kPI2 = PI2;
		public const float radian360 = PI2;
		public const float PI_2 = PI * 0.5f;
		public const float PID2 = PI_2;
		public const float HALF_PIf = PI_2;
		public const float kPI_OVER2 = PI_2;
		public const float PID4 = PI * 0.25f;
		public const float PI_OF_6S = PI / 6.0f;
		public const float kPI_OVER6 = PI_OF_6S;
		public const float DEG2RAD = PI / 180.0f;
		public const float DEG_2_RAD = DEG2RAD;
		public const float TO_RAD = DEG2RAD;
		public const float F_DEG_TO_RAD = DEG2RAD;
		// Free-slot sentinel of some layers.
		public const float FLT_MAX = float.MaxValue;
		public const float FLOAT_MAX = float.MaxValue;

		// Named by a using alias only.
		public class rymAssert {
		}
	}
}
