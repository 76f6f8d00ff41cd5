using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 1 of EeL_btl_crumble01_km01_a03: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_crumble01_km01_a03p1 : rymFXParticle2Base
	{
		public EeL_btl_crumble01_km01_a03p1 () : base (1) {}
	}
}
