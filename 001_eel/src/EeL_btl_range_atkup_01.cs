/*
 * Defines an effect script as a Unity component. IS passes the embedded string B to the base
 * _init, and O maps a part index to a new instance of the matching part class.
 */
namespace eel
{
	using System;
	using UnityEngine;
	using rhyme;
	using Object = System.Object;

	/// @cond
	[AddComponentMenu( "EeL/EeL_btl_range_atkup_01" )]
	public class EeL_btl_range_atkup_01 : rymFXScript {
		private static string B = "BgMAAzEAAzEAAzIAAzIAAzMAAjQAAjMAAjMAAjMAAjMAAjMAB2VmX2FyZWFBAIAHZWZfZmlyZV9hAAdlZl9mbGFyZV9hAIMHZWZfc29uaWNfYQB4AAAAAAAAAHgAAAACAAAAAAAAAAAAAAAAAADAAACgQA8AAAD/////AAAAAAAAAQAQJwQAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAM3MzD0AAAAAECcAAASrKj0AAEA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAAAAQOAuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAAAEqyo9AABAPwAAAAAAAAAA+CoCAFwrAAAAAAAAAAAAAAAAAL9mKwAA2w/Jv9sPSUAAAAAA4C4CAKgvAgAAAAAAqC8DAAAAAAAWTgAAECcAAAAAAAC1iIg9AAAAAAAAAADgLgIAqC8EAAAAAACoLwUAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODA1AAAwdQAA";
		protected override void IS() {
			base._init( B );
		}
		protected override rymFXObject O( int i, Object[] o ) {
			switch( i ) {
			case 0: return new EeL_btl_range_atkup_01p0();
			case 1: return new EeL_btl_range_atkup_01p1();
			case 2: return new EeL_btl_range_atkup_01p2();
			case 3: return new EeL_btl_range_atkup_01p3();
			case 4: return new EeL_btl_range_atkup_01p4();
			case 5: return new EeL_btl_range_atkup_01p5();
			}
			// Any index outside 0 to 5 yields null.
			return null;
		}
		/// <summary>
		/// GetStamp and GetName return fixed constants.
		/// </summary>
		public override uint GetStamp() { return 2014071712; }
		public override string GetName() { return "EeL_btl_range_atkup_01"; }
	}
	/// @endcond
}
