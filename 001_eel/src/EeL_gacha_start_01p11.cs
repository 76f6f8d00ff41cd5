using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 11 of EeL_gacha_start_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_gacha_start_01p11 : rymFXParticle2Base
	{
		public EeL_gacha_start_01p11() : base(11) {}
	}
}
