using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 4 of EeL_gacha_superrare_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_gacha_superrare_01p4 : rymFXParticle2Base
	{
		public EeL_gacha_superrare_01p4() : base(4) {}
	}
}
