/*
 * Defines an effect script: IS hands the embedded encoded data to the base _init, and O is the
 * factory the base calls with an index to build each part, with index 1 also receiving the object
 * array.
 */
using UnityEngine;
using rhyme;

namespace eel
{
[AddComponentMenu("EeL/EeL_btl_crumble02_km04_a04")]
public class EeL_btl_crumble02_km04_a04 : rymFXScript
{
	private static string ms_data="BgMAAwADMQADMgADAAMxAAIzAAIxAAIzAAIxAAIxAAIzAAdlZl9lbGVjX2EAB2VmX3Ntb2tlX2EAB2VmX2ZsYXJlX2IAgQdlZl9waWVjZWFubV9iAIJ4AAAAPAAAAHgAAAABAAAAmpmJQM3MjD8AANBAAAAAQA4AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAmpmJQM3MjD8AANBAECcAAAAAAAAAAIA/AAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAD8AAIA/AAAAAAAAAADgLgEAqC8BAAEAAACyLwAABAAAAAAAAADYD8k/lgoGPwAAAADNzMw9AAAAAKgvAgAAAAAAFk4AABAnAAAAAAAAAAAAPgAAAAAAAAAA4C4DAKgvAwAAAAAAqC8EAAAAAACoLwUAAAAAABZOAAAWTgAAsE8AADB1AAA=";

	protected override void IS()
	{
		base._init(ms_data);
	}

	protected override rymFXObject O(int i, object[] o)
	{
		// Indexes 0 to 5 map to the six part classes; any other index yields null.
		switch(i) {
		case 0: return new EeL_btl_crumble02_km04_a04p0();
		case 1: return new EeL_btl_crumble02_km04_a04p1(o);
		case 2: return new EeL_btl_crumble02_km04_a04p2();
		case 3: return new EeL_btl_crumble02_km04_a04p3();
		case 4: return new EeL_btl_crumble02_km04_a04p4();
		case 5: return new EeL_btl_crumble02_km04_a04p5();
		default: return null;
		}
	}

	public override uint GetStamp()
	{
		return 2014071712U;
	}

	public override string GetName()
	{
		return "EeL_btl_crumble02_km04_a04";
	}
}
}
