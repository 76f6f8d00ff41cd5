using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 10 of EeL_gacha_start_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_gacha_start_01p10 : rymFXParticle2Base
	{
		public EeL_gacha_start_01p10(object[] child_objects) : base(10) { P2ChildObject_Script_InitChildSamples(child_objects); }
	}
}
