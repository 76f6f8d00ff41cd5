/*
 * Sets up an effect script from packed data: IS passes the encoded string B to _init, and O
 * creates the particle object for indices 0 to 5, returning null for any other index. GetStamp and
 * GetName return fixed values for this script.
 */
using UnityEngine;
using System.Collections.Generic;  // List<>,Dictionary<>
using rhyme;

namespace eel {
[AddComponentMenu("EeL/EeL_btl_hit_defdown_03")]
public class EeL_btl_hit_defdown_03 : rymFXScript {
	static string	B =
	"BgMAAzEAAzQAAwADNAADNQACMQACMQACMQACMwACMwACMwAHZWZfb21hbW9yaV9hAAdlZl9vbWFtb3JpX2IAB2VmX29tYW1vcmlfYwAHZWZfUGllY2VBbm1BAAdlZl9zb25pY19hAAdlZl9iYWxsX2EAHgAAAAAAAAAeAAAAAgAAAAAAAAAAAAAAAAAAAAAAIEEOAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAACamZk/zcxMPhAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAGYrAADbD8k/AAAAAAAAAADgLgMAqC8AAAAAAACoLwEAAAAAAKgvAgAAAAAAFk4AABAnAAAAAAAAAAAAPwAAAAAAAAAA4C4CAKgvAwAAAAAAqC8EAAAAAAAWTgAAECcBAAAAAAAAAIA/AAAAAAIAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAIC/4C4BAKgvBQAAAAAAFk4AABZOAAAWTgAAsE8AADB1AAA=";

	protected override void IS() { _init( B ); }

	/// <summary>
	/// Index 0 maps to the p0 layer, index 1 to p1, and so on through p5.
	/// </summary>
	protected override rymFXObject O( int i, object[] o ) {
		switch( i ) {
		case 0:	return new EeL_btl_hit_defdown_03p0();
		case 1:	return new EeL_btl_hit_defdown_03p1();
		case 2:	return new EeL_btl_hit_defdown_03p2();
		case 3:	return new EeL_btl_hit_defdown_03p3();
		case 4:	return new EeL_btl_hit_defdown_03p4();
		case 5:	return new EeL_btl_hit_defdown_03p5();
		}

		// Any index outside 0–5 yields no object.
		return null;
	}

	public override uint	GetStamp()	{ return 2014071712; }

	public override string	GetName()	{return "EeL_btl_hit_defdown_03";}
}
}
