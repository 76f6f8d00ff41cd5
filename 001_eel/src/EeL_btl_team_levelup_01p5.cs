using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 6 of EeL_btl_team_levelup_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_team_levelup_01p5 : rymFXParticle2Base
	{
		public EeL_btl_team_levelup_01p5 () : base (6) {}
	}
}
