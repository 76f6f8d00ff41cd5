/*
 * Registers an effect. IS feeds the embedded data string to _init, and O builds particle emitters
 * by index: 0 and 1 map to the two classes named here.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	[UnityEngine.AddComponentMenu("EeL/EeL_btl_crumble02_km05_a02")]
	public class EeL_btl_crumble02_km05_a02 : rhyme.rymFXScript
	{
		static string data="AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgECamZk/AADAP2YrAAAAAAAA2w/JPwAAAAAQJwAAAAAAAM3MTD0AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAM3MTD0AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";

		override protected void IS()
		{
			_init(data);
		}

		override protected rhyme.rymFXObject O(int i,object[] o)
		{
			switch(i)
			{
			case 0:return new eel.EeL_btl_crumble02_km05_a02p0();
			case 1:return new eel.EeL_btl_crumble02_km05_a02p1();
			// Any index other than 0 or 1 yields no object.
			default:return null;
			}
		}

		public override uint GetStamp(){return 2014071712;}
		public override string GetName(){return "EeL_btl_crumble02_km05_a02";}
	}
}
