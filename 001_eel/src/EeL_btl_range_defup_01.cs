/*
 * Builds a rymFXScript effect by handing its setup string to the base _init and creating its ten
 * parts by index on request.
 */
namespace eel {
using rhyme;

[UnityEngine.AddComponentMenu( "EeL/EeL_btl_range_defup_01" )]
public class EeL_btl_range_defup_01 : rymFXScript {
	/// <summary>
	/// Passed unchanged to _init by IS; this class reads nothing from it itself.
	/// </summary>
	private static string B = "CgFsaW5lMQABbGluZTIAAWxpbmUzAAFsaW5lNAABZmxhcmUxAAFmYWNlMQABZmFjZTIAAWZhY2UzAAFmYWNlNAADAAIzAAIzAAIzAAIzAAIzAAIzAAIzAAIzAAIzAAIzAAdlZl9hbm10aHVuZGVyX2EAgICAB2VmX2ZsYXJlX2EAB2VmX3B5cmFtaWRfYQCFhYUHZWZfcHlyYW1pZF9iAHgAAAAAAAAAeAAAAAIAAAAAAAAAAAAAAAAAAAAAAAAADwAAAP////8AAAAAAAABABAnAwAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAAAAzczMPQAAAADKKwAAAgAAAAAAAAAAAIA/AAAAAAAAAAAAAAAAAAAAANsPyUAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAAACamVlAAAAAAN4rAAADAAAAAAAAAAAAQD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAAAAAAAAAAAAAAAAAIA/4C4JAKgvAAAAAAAAqC8BAAAAAACoLwIAAAAAAKgvAwAAAAAAqC8EAAAAAACoLwUAAAAAAKgvBgAAAAAAqC8HAAAAAACoLwgAAAAAABZOAAAQJwAAwaoqPgAAgD8AAAAAAAAAAPgqAgBmKwAA2w/JP9sPST8AAAAA3isAAAQAAAAAAAAAzcxMPs3MTD8AAIA/AAAAAAAAAAAAAAAAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AAAAAAAAAAAAAAAAAACAP+AuAQCoLwkAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODA3AAAwdQAA";
	protected override void IS() {
		base._init( B );
	}
	/// <summary>
	/// Indices 0 to 9 create the matching part classes, and any other index returns null.
	/// </summary>
	protected override rymFXObject O( int i, object[] o ) {
		switch( i ) {
		case 0: return new EeL_btl_range_defup_01p0();
		case 1: return new EeL_btl_range_defup_01p1();
		case 2: return new EeL_btl_range_defup_01p2();
		case 3: return new EeL_btl_range_defup_01p3();
		case 4: return new EeL_btl_range_defup_01p4();
		case 5: return new EeL_btl_range_defup_01p5();
		case 6: return new EeL_btl_range_defup_01p6();
		case 7: return new EeL_btl_range_defup_01p7();
		case 8: return new EeL_btl_range_defup_01p8();
		case 9: return new EeL_btl_range_defup_01p9();
		}
		return null;
	}
	public override uint GetStamp() {
		// A fixed constant returned for every call.
		return ( 2014071712 );
	}
	public override string GetName() {
		// Matches the name given in the component menu attribute.
		return( "EeL_btl_range_defup_01" );
	}
}
}
