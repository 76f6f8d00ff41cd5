/*
 * Registers the effect as a Unity component under the EeL menu and supplies its setup data and
 * parts. IS hands the encoded string B to base._init, and O builds the part object for a given
 * index.
 */
using UnityEngine;
using rhyme;

namespace eel {
[ AddComponentMenu( "EeL/EeL_raid_bustling_01" ) ]

public class EeL_raid_bustling_01 : rymFXScript
{//class EeL_raid_bustling_01
	//--------
	//private
	static string B = "BQMzAAMxAAMyAAMAAzMAAjEAAjEAAjEAAjMAAjEAB2VmX3NoYWRvdzAwAAdlZl9zbW9rZV9hAIAHZWZfZWxlY19hAAdlZl90ZXh0X2IALQAAAAAAAAAtAAAAAQAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAMA/AAAAABAnAAAAAAAAAACAPwAAAAAAAAAA4C4DAKgvAAAAAAAAqC8BAAAAAACoLwIAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAEAAAKDA4C4BAKgvBAAAAAAAFk4AABZOAACwTwAAMHUAAA==";
	//public
	public EeL_raid_bustling_01() {}
	protected override void IS()
	{//IS()
		// The base class receives B unchanged through _init.
		base._init( EeL_raid_bustling_01.B );
	}//IS()
	//--------
	protected override rymFXObject O( int i, object[ ] o )
	{//O()
		// Indices 0 to 4 map to the part classes 01p0 to 01p4; any other index yields null.
		switch ( i )
		{//ソース
			case 0: return new EeL_raid_bustling_01p0();
			case 1: return new EeL_raid_bustling_01p1();
			case 2: return new EeL_raid_bustling_01p2();
			case 3: return new EeL_raid_bustling_01p3();
			case 4: return new EeL_raid_bustling_01p4();
		}
		return null;
	}//O()
	//--------
	public override uint GetStamp() {
			return 2015021516;
	}
	public override string GetName()
	{//GetName()
		return "EeL_raid_bustling_01";
	}//GetName()
	//--------
}//class EeL_raid_bustling_01
}//namespace
