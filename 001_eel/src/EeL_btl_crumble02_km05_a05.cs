/*
 * Defines an effect script that Unity lists in the Add Component menu under EeL. IS passes the
 * packed string B to base._init, and O creates part objects for indexes 0 and 1 and returns null
 * for any other index. GetStamp and GetName return fixed identifying values.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_crumble02_km05_a05")]
	public class EeL_btl_crumble02_km05_a05 : rymFXScript
	{
		public EeL_btl_crumble02_km05_a05()
		{
		}
		private static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAA0MAAAMA/AAA4QWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAM3MTD0AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAM3MTD0AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
		protected override void IS()
		{
			base._init(B);
		}
		protected override rymFXObject O(int i, object[] o)
		{
			switch (i) {
			case (int) 0:
				return new EeL_btl_crumble02_km05_a05p0();
			case (int) 1:
				return new EeL_btl_crumble02_km05_a05p1();
			default:
				return null;
			}
		}
		public override uint GetStamp()
		{
			return 2014071712u;
		}
		public override string GetName()
		{
			return "EeL_btl_crumble02_km05_a05";
		}
	} //class
} //namespace
