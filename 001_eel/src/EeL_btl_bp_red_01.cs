/*
 * Builds the red effect: initialization passes the packed Data string to _init, and O creates the
 * effect's four particle objects by index.
 */
namespace eel {
	using rhyme;
	using UnityEngine;

	/// <summary>
	/// Lists this component under EeL in Unity's Add Component menu.
	/// </summary>
	[AddComponentMenu("EeL/EeL_btl_bp_red_01")]
	public class EeL_btl_bp_red_01 : rymFXScript{
		static string Data = "BAMAAzIAAwADMQACNWMyAAIxYzIAgIAHZWZfZmxhcmVfZAAHZWZfcGllY2Vhbm1fYwCAB2VmX3dpbmRfYQAeAAAACQAAABQAAAADAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwQAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA4C4BAKgvAAAAAAAAFk4AABAnAAAAAAAAsKoqPwAAAAAAAAAA+CoBAFwrAAAAAADBAAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAADgLgIAqC8CAAAAAACoLwMAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQEAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfNTI0AAAwdQAA";
		protected override void IS(){ _init( Data ); }
		/// <summary>
		/// Indices 0 to 3 each map to one particle class, and any other index returns null.
		/// </summary>
		protected override rymFXObject O( int i, params object[] o ){
			switch( i ){
			case 0: return new EeL_btl_bp_red_01p0();
			case 1: return new EeL_btl_bp_red_01p1();
			case 2: return new EeL_btl_bp_red_01p2();
			case 3: return new EeL_btl_bp_red_01p3();
			default: return null;
			}
		}
		/// <summary>
		/// Returns a fixed stamp and name for this effect.
		/// </summary>
		public override uint GetStamp(){ return 2014071712; }
		public override string GetName(){ return "EeL_btl_bp_red_01";}
	}
}
