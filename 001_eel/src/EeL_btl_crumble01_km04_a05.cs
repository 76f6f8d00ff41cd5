/*
 * Effect script: IS hands the embedded ms_data string to _init, and the O factory builds the a05p0
 * or a05p1 particle object for index 0 or 1, returning null for any other index. GetStamp and
 * GetName return fixed identifiers.
 */
using UnityEngine;
using rhyme;

namespace eel {
	//--------

	[AddComponentMenu( "EeL/EeL_btl_crumble01_km04_a05" )]
	public class EeL_btl_crumble01_km04_a05 : rymFXScript {
		private static string ms_data = "AgMyAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlYW5tX2IAHgAAAB4AAAAeAAAAAgAAAJqZicDNzIw/AADQQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAJqZicDNzIw/AADQQBAnAAAAAAAAAAAAPwAAAAAAAAAA4C4CAKgvAAAAAAAAqC8BAAAAAAAWTgAAFk4AALBPAAAwdQAA";

		//----------------
		protected override void IS() {
			base._init( ms_data );
		}

		//----------------
		protected override rymFXObject O( int i, object[] o ) {
			switch ( i ) {
				case 0 :
					return new EeL_btl_crumble01_km04_a05p0();
				case 1 :
					return new EeL_btl_crumble01_km04_a05p1();
				default :
					return null;
			}
		}

		//----------------
		public override uint GetStamp() {
			return (uint)2014071712;
		}

		//----------------
		public override string GetName() {
			return "EeL_btl_crumble01_km04_a05";
		}
	}
}
