using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 1 of EeL_btl_bp_red_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_bp_red_01p1 : rymFXParticle2Base
	{
		public EeL_btl_bp_red_01p1 () : base (1) {}
	}
}
