using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 2 of EeL_btl_hpbox_04: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_hpbox_04p2 : rymFXParticle2Base
	{
		public EeL_btl_hpbox_04p2 () : base (2) {}
	}
}
