/*
 * Defines a two-part effect: it hands a stored data string to _init, builds its particle parts by
 * index, and returns a fixed stamp and its own name.
 */
using UnityEngine;

namespace eel {
	[AddComponentMenu("EeL/EeL_btl_crumble01_km06_a03")]
	public class EeL_btl_crumble01_km06_a03 : rhyme.rymFXScript {
		static private string BYTES_232 = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgMCamZk/AAAgQGYrAAAAAAAA2w/JvwAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";

		protected override void IS() {
			this._init(BYTES_232);
		}
		/// <summary>
		/// Index 0 builds the a03p0 part and index 1 the a03p1 part; any other index yields null.
		/// </summary>
		protected override rhyme.rymFXObject O(int i, object[] o) {
			switch ( i ) {
				case 0: return new EeL_btl_crumble01_km06_a03p0();
				case 1: return new EeL_btl_crumble01_km06_a03p1();
				default: return null;
			}
		}

		public override uint GetStamp() {
			return 2014071712;
		}
		public override string GetName() {
			return "EeL_btl_crumble01_km06_a03";
		}
	}
}
