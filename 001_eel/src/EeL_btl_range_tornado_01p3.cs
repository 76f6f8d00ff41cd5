using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 3 of EeL_btl_range_tornado_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_range_tornado_01p3 : rymFXParticle2Base
	{
		public EeL_btl_range_tornado_01p3 () : base (3) {}
	}
}
