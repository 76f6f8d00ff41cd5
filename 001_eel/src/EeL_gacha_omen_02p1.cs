using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 1 of EeL_gacha_omen_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_gacha_omen_02p1 : rymFXParticle2Base
	{
		public EeL_gacha_omen_02p1() : base(1) {}
	}
}
