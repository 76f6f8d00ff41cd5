using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 8 of EeL_btl_team_levelup_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_team_levelup_01p7 : rymFXParticle2Base
	{
		public EeL_btl_team_levelup_01p7 () : base (8) {}
	}
}
