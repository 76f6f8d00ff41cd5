using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 3 of EeL_btl_bakuso_start_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_bakuso_start_01p0 : rymFXParticle2Base
	{
		public EeL_btl_bakuso_start_01p0 () : base (3) {}
	}
}
