using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 2 of EeL_btl_skill_defup_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_skill_defup_01p2 : rymFXParticle2Base
	{
		public EeL_btl_skill_defup_01p2 () : base (2) {}
	}
}
