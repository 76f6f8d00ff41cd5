using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 9 of EeL_item_seikou_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_item_seikou_02p5 : rymFXParticle2Base
	{
		public EeL_item_seikou_02p5() : base(9) {}
	}
}
