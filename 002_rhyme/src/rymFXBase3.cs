/*
 * Holds one float constant set to the largest finite float value.
 */
namespace rhyme {
	public static class rymFXBase3 {
		// Free-slot sentinel.
		public const float INF = float.MaxValue;
	}
}
