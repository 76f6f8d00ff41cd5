using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 4 of EeL_item_compose_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_item_compose_02p4 : rymFXParticle2Base
	{
		public EeL_item_compose_02p4() : base(4) {}
	}
}
