/*
 * Holds one frame constant, the largest float, for effect code.
 */
namespace rhyme {
	public static class rymFunc {
		// Free-slot sentinel.
		public const float DISABLE_FRAME = float.MaxValue;
	}
}
