using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 5 of EeL_btl_skill_atkup_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_skill_atkup_01p5 : rymFXParticle2Base
	{
		public EeL_btl_skill_atkup_01p5 () : base (5) {}
	}
}
