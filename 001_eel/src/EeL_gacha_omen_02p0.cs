using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 0 of EeL_gacha_omen_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_gacha_omen_02p0 : rymFXParticle2Base
	{
		public EeL_gacha_omen_02p0() : base(0) {}
	}
}
