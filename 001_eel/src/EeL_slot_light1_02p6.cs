using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 6 of EeL_slot_light1_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_slot_light1_02p6 : rymFXParticle2Base
	{
		public EeL_slot_light1_02p6(object[] child_objects) : base(6) { P2ChildObject_Script_InitChildSamples(child_objects); }
	}
}
