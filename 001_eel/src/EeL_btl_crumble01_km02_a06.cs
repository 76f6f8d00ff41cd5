/*
 * Registers an effect. IS passes the packed data string B to _init, and O creates its particle
 * emitters by index. GetStamp and GetName return fixed identifying values.
 */
using UnityEngine;
using rhyme;

namespace eel {
/* ----------------------------------------------------------------------------
	EeL_btl_crumble01_km02_a06
---------------------------------------------------------------------------- */
[AddComponentMenu("EeL/EeL_btl_crumble01_km02_a06")]
public class EeL_btl_crumble01_km02_a06 : rymFXScript {
	private static string B =
"BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2Vhbm1fYgCAgR4AAAAeAAAA"+
"HgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAA"+
"+CoCAFwrAAAAAIDAAADAPwAAcEFmKwAAAAAAANsPyb8AAAAAECcCAAAAAAAAAIA/AAAAAAAAAAAQJwAA"+
"AAAAAAAAAD8AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAAAAAAAAFk4AABAnAAAAAAAA"+
"AAAAPwAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAA"+
"AAAAwQAAAAAAAIBAZisAAAAAAADbD8k/AAAAABAnAAAAAAAAAAAAPwAAAAAAAAAA+CoBAGYrAAAAAAAA"+
"2w/JPwAAAADgLgEAqC8CAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8DAAAAAAAWTgAA"+
"Fk4AABZOAACwTwAAMHUAAA==";
	
	protected override void IS() {
		_init( B );
	}
	
	/// <summary>
	/// Indices 0 to 3 each create one of the four particle classes. Any other index returns null.
	/// </summary>
	protected override rymFXObject O( int i, params object[] o ) {
		switch( i ) {
		case 0: { 	// EeL_btl_crumble01_km02_a06p0
				return new EeL_btl_crumble01_km02_a06p0();
			}
		case 1: { 	// EeL_btl_crumble01_km02_a06p1
				return new EeL_btl_crumble01_km02_a06p1();
			}
		case 2: { 	// EeL_btl_crumble01_km02_a06p2
				return new EeL_btl_crumble01_km02_a06p2();
			}
		case 3: { 	// EeL_btl_crumble01_km02_a06p3
				return new EeL_btl_crumble01_km02_a06p3();
			}
		}
		return null;
	}


	public override uint GetStamp() { return 	2014071712	; }
	public override string GetName() { return "EeL_btl_crumble01_km02_a06"; }
}


}//namespace eel
