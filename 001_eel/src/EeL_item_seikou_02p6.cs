using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 10 of EeL_item_seikou_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_item_seikou_02p6 : rymFXParticle2Base
	{
		public EeL_item_seikou_02p6() : base(10) {}
	}
}
