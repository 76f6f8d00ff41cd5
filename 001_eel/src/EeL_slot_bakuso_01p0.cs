using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 0 of EeL_slot_bakuso_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_slot_bakuso_01p0 : rymFXParticle2Base
	{
		public EeL_slot_bakuso_01p0() : base(0) {}
	}
}
