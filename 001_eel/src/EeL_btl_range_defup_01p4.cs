using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 4 of EeL_btl_range_defup_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_range_defup_01p4 : rymFXParticle2Base
	{
		public EeL_btl_range_defup_01p4 () : base (4) {}
	}
}
