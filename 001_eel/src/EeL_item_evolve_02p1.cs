using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 1 of EeL_item_evolve_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_item_evolve_02p1 : rymFXParticle2Base
	{
		public EeL_item_evolve_02p1() : base(1) {}
	}
}
