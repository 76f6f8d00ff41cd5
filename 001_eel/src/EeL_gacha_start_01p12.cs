using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 12 of EeL_gacha_start_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_gacha_start_01p12 : rymFXParticle2Base
	{
		public EeL_gacha_start_01p12() : base(12) {}
	}
}
