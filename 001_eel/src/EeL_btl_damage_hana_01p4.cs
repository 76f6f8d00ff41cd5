using rhyme;
namespace eel
{
	/// <summary>
	/// Layer 5 of EeL_btl_damage_hana_01: the runtime's plain one-quad layer on its node.
	/// </summary>
	public class EeL_btl_damage_hana_01p4 : rymFXParticle2Base
	{
		public EeL_btl_damage_hana_01p4 () : base (5) {}
	}
}
