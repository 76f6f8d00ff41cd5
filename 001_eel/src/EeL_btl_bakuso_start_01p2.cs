using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 5 of EeL_btl_bakuso_start_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_bakuso_start_01p2 : rymFXParticle2Base
	{
		public EeL_btl_bakuso_start_01p2 () : base (5) {}
	}
}
