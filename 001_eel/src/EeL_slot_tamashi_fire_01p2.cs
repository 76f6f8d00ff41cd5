using rhyme;

namespace eel
{
	/// <summary>
	/// Layer 3 of EeL_slot_tamashi_fire_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_slot_tamashi_fire_01p2 : rymFXParticle2Base
	{
		public EeL_slot_tamashi_fire_01p2() : base(3) {}
	}
}
