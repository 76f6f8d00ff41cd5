/*
 * Sets up an effect script, listed in Unity's Add Component menu under EeL. IS hands the embedded
 * data string B to the base initialiser, and O creates the four particle emitters by index.
 */
using UnityEngine;

namespace eel
{
	//----------------
	[AddComponentMenu("EeL/EeL_btl_crumble01_km02_a02")]
	public class EeL_btl_crumble01_km02_a02 : rhyme.rymFXScript
	{
		//----------------
		private static string	B =
 "BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2Vhbm1fYgCAgR4AAAAe"+
 "AAAAHgAAAAIAAAAAAIBAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAA"+
 "AAAAAAAA+CoCAFwrAAAAAIBAmpmZPwAAAABmKwAAAAAAANsPyT8AAAAAECcCAAAAAAAAAIA/AAAA"+
 "AAAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAAAAAAAA"+
 "Fk4AABAnAAAAAAAAAAAAPwAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwIAAAAAAAAAgD8A"+
 "AAAAAAAAAPgqAQBcKwAAAAAAAAAAkEAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAA"+
 "AADbD8k/AAAAAOAuAQCoLwIAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwMAAAAA"+
 "ABZOAAAWTgAAFk4AALBPAAAwdQAA";
		//----------------
		protected override void		IS()
		{
			base._init( EeL_btl_crumble01_km02_a02.B );
		}
		//----------------
		protected override rhyme.rymFXObject	O( int i, object[] o )
		{
			// Indices 0 to 3 map to the matching emitter classes, and any other index yields null.
			switch ( i ) {
			case	0:	return	new	EeL_btl_crumble01_km02_a02p0();
			case	1:	return	new	EeL_btl_crumble01_km02_a02p1();
			case	2:	return	new	EeL_btl_crumble01_km02_a02p2();
			case	3:	return	new	EeL_btl_crumble01_km02_a02p3();
			default:	return	null;
			}
		}
		//----------------
		public override uint	GetStamp()
		{
			return	2014071712u;
		}
		//----------------
		public override string	GetName()
		{
			// The name matches the class name and its menu entry.
			return	"EeL_btl_crumble01_km02_a02";
		}
	}
}
