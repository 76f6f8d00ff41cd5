using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 2 of EeL_item_seikou_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_item_seikou_02p1 : rymFXParticle2Base
	{
		public EeL_item_seikou_02p1() : base(2) {}
	}
}
