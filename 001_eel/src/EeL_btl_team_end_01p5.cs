using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 17 of EeL_btl_team_end_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_team_end_01p5 : rymFXParticle2Base
	{
		public EeL_btl_team_end_01p5 () : base (17) {}
	}
}
