namespace rhyme {
	/// <summary>
	/// The effects' name for the manager; they read only the sentinel. The manager itself is
	/// zenderiaFXManager.
	/// </summary>
	public static class rymFXManager {
		// Free-slot sentinel.
		public const float INVALID_FRAME = float.MaxValue;
	}
}
