/*
 * Float constants for effect code: the largest float and pi.
 */
namespace rhyme {
	public static class rymFloat {
		// Free-slot sentinel.
		public const float MAX = float.MaxValue;
		public const float PI = 3.14159265f;
	}
}
