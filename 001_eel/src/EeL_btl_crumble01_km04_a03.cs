/*
 * Declares the effect script: IS passes the string B to _init, and O builds the particle object
 * for index 0 or 1, returning null for any other index.
 */
using UnityEngine;
using rhyme;

namespace eel {
	[AddComponentMenu("EeL/EeL_btl_crumble01_km04_a03")]
	public class EeL_btl_crumble01_km04_a03 : rymFXScript {
		private static string B = "AgMAAzEAAjEAAjMAB2VmX3BpZWNlYW5tX2IAB2VmX2ZsYXJlX2IAHgAAAB4AAAAeAAAAAgAAAAAAgMAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgMCamZk/zcwsQGYrAAAAAAAA2w/JvwAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";

		public EeL_btl_crumble01_km04_a03() {
		}


		protected override void IS() {
			_init(B);
		}

		protected override rymFXObject O(int i, object[] o) {
			switch (i) {
			case 0:
				return new EeL_btl_crumble01_km04_a03p0();
			case 1:
				return new EeL_btl_crumble01_km04_a03p1();
			default:
				return null;
			}
		}

		public override uint GetStamp() {
			return 2014071712;
		}
		/// <summary>
		/// The returned name matches the AddComponentMenu entry.
		/// </summary>
		public override string GetName() {
			return "EeL_btl_crumble01_km04_a03";
		}
	}
}
