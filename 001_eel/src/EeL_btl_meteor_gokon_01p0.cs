using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 1 of EeL_btl_meteor_gokon_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_meteor_gokon_01p0 : rymFXParticle2Base
	{
		public EeL_btl_meteor_gokon_01p0 () : base (1) {}
	}
}
