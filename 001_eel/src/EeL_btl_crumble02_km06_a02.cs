/*
 * Defines an effect script: IS passes the encoded string B to _init, and O builds the effect's
 * particle objects by index.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	[AddComponentMenu ("EeL/EeL_btl_crumble02_km06_a02")]
	public class EeL_btl_crumble02_km06_a02 : rymFXScript
	{
		protected override void IS ()
		{
			_init (B);
		}

		private static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgEAAAMA/AADAP2YrAAAAAAAA2w/JPwAAAAAQJwAAAAAAAM3MTD0AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAM3MTD0AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";

		protected override rymFXObject O (int i, object[] o)
		{
			// Index 0 and index 1 each map to one particle class, and any other index yields null.
			switch (i) {
			case 0:
				return new EeL_btl_crumble02_km06_a02p0 ();
			case 1:
				return new EeL_btl_crumble02_km06_a02p1 ();
			default:
				return null;
			}
		}

		public override uint GetStamp ()
		{
			// Returns a fixed stamp constant.
			return 2014071712;
		}
		public override string GetName()
		{
			return "EeL_btl_crumble02_km06_a02";
		}
	}
}
