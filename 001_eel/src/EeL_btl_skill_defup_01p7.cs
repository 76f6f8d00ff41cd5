using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 7 of EeL_btl_skill_defup_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_skill_defup_01p7 : rymFXParticle2Base
	{
		public EeL_btl_skill_defup_01p7 () : base (7) {}
	}
}
