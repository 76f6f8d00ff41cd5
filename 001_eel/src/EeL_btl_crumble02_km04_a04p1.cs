using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 1 of EeL_btl_crumble02_km04_a04: the runtime's plain one-quad layer on its node, running its child objects.
	/// </summary>
	public class EeL_btl_crumble02_km04_a04p1 : rymFXParticle2Base
	{
		public EeL_btl_crumble02_km04_a04p1 (object[] child_objects) : base (1)
		{
			P2ChildObject_Script_InitChildSamples (child_objects);
			P2ChildObject_Script_InitChildSamples (this);
		}
	}
}
