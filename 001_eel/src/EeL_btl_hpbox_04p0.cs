using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 0 of EeL_btl_hpbox_04: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_hpbox_04p0 : rymFXParticle2Base
	{
		public EeL_btl_hpbox_04p0 () : base (0) {}
	}
}
