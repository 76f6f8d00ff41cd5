namespace rhyme {
	/// <summary>
	/// The name the effects use for zenderiaSinCos (same tables; zenderiaFX initialises them).
	/// </summary>
	public class rymSinCos : zenderiaSinCos {
		public const float ONE_DEG2RAD = 3.14159265f / 180.0f;
	}
}
