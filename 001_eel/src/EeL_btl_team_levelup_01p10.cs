using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 11 of EeL_btl_team_levelup_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_team_levelup_01p10 : rymFXParticle2Base
	{
		public EeL_btl_team_levelup_01p10 () : base (11) {}
	}
}
