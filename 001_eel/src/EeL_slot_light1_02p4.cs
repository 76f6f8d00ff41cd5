using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 4 of EeL_slot_light1_02: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_slot_light1_02p4 : rymFXParticle2Base
	{
		public EeL_slot_light1_02p4(object[] child_objects) : base(4) { P2ChildObject_Script_InitChildSamples(child_objects); }
	}
}
