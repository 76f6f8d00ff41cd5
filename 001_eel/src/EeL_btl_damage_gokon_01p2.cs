using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 2 of EeL_btl_damage_gokon_01: the runtime's plain one-quad layer on its node, running the child objects handed in.
	/// </summary>
	public class EeL_btl_damage_gokon_01p2 : rymFXParticle2Base
	{
		public EeL_btl_damage_gokon_01p2 (object[] child_objects) : base (2) { P2ChildObject_Script_InitChildSamples (child_objects); }
	}
}
