using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 4 of EeL_btl_range_heal_01: the runtime's plain one-quad layer on its node, running its child samples there.
	/// </summary>
	public class EeL_btl_range_heal_01p4 : rymFXParticle2Base
	{
		public EeL_btl_range_heal_01p4 (object[] child_objects) : base (4)
		{
			P2ChildObject_Script_InitChildSamples (child_objects);
			P2ChildObject_Script_InitChildSamples (this);
		}
	}
}
