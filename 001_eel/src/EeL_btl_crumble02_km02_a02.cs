/*
 * Sets up an effect from the embedded data string passed to _init, with factory O building the p0
 * or p1 particle class for indices 0 and 1 and returning null for any other index.
 */
using rhyme;
using UnityEngine;
namespace eel
{
	/// <summary>
	/// Lists the component in Unity's Add Component menu under this path.
	/// </summary>
	[AddComponentMenu("EeL/EeL_btl_crumble02_km02_a02")]
	public class EeL_btl_crumble02_km02_a02 : rymFXScript
	{
		private static string EffectData = "AgMxAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgEDNzMw9AAAAQGYrAAAAAAAA2w/JPwAAAAAQJwAAMzOzPpqZGT8AAAAAAAAAAPgqAQBmKwAA2w/JPwAAAAAAAAAA4C4CAKgvAAAAAAAAqC8BAAAAAAAWTgAAFk4AALBPAAAwdQAA";

		protected override void IS()
		{
			base._init(EeL_btl_crumble02_km02_a02.EffectData);
		}

		protected override rymFXObject O(int i, object[] o)
		{
			rymFXObject result;
			switch (i)
			{
			case 0:
				result = new EeL_btl_crumble02_km02_a02p0();
				break;
			case 1:
				result = new EeL_btl_crumble02_km02_a02p1();
				break;
			default:
				result = null;
				break;
			}
			return result;
		}

		public override uint GetStamp()
		{
			return 2014071712u;
		}

		public override string GetName()
		{
			return "EeL_btl_crumble02_km02_a02";
		}
	}
}
