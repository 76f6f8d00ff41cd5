/*
 * Defines an effect whose setup data is the encoded string B, which IS hands to _init. O builds
 * its parts by index: 0 gives EeL_btl_crumble01_km06_a06p0, 1 gives EeL_btl_crumble01_km06_a06p1,
 * and any other index yields null. GetName and GetStamp return fixed values.
 */
namespace eel {
	using UnityEngine;
	using rhyme;

	[AddComponentMenu("EeL/EeL_btl_crumble01_km06_a06")]
	public class EeL_btl_crumble01_km06_a06 : rymFXScript {
		static string B =
			"AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/z"+
		"cwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAsMCamZk/AAAAQWYrA"+
		"AAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAA"+
		"AAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
		protected override void IS () {
			this._init(B);
		}
		protected override rymFXObject O(int i,object[] o) {
			switch(i) {
				case 0 : {
					return new EeL_btl_crumble01_km06_a06p0();
				}
				case 1 : {
					return new EeL_btl_crumble01_km06_a06p1();
				}
			}
			return null;
		}
		public override uint GetStamp() {
			return 2014071712;
		}
		public override string GetName() {
			return "EeL_btl_crumble01_km06_a06";
		}
	}
}
