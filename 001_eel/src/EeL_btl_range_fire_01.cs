/*
 * Registers the fire effect. IS hands the embedded BASE64 string to base._init, and O creates the
 * particle object for a given index.
 */
using UnityEngine;


namespace eel {
[AddComponentMenu( "EeL/EeL_btl_range_fire_01" )]
public class EeL_btl_range_fire_01 : rhyme.rymFXScript
{
	/// <summary>
	/// Passed unchanged to base._init. Nothing else in this class reads it.
	/// </summary>
	static string BASE64 = "BAMxAAM0AAMyAAMzAAIzAAI0AAIzAAIzAAdlZl9maXJlX2EAB2VmX2ZsYXJlX2IAB2VmX2ZsYXJlX2EAB2VmX3NvbmljX2EAeAAAAAAAAAB4AAAAAgAAAAAAAAAAAAAAAAAAAAAAgEAPAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAADNzMw9AAAAABAnAAAEqyo9n6qqPgAAAAAAAAAA+CoBAGYrAADbD8m/2w9JQAAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAAA+AAAAAAAAAADgLgMAqC8BAAAAAACoLwIAAAAAAKgvAwAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAWTgAAsE8BAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MjgAADB1AAA=";

	protected override void IS()
	{
		base._init( BASE64 );
	}
	// 各Effectクラスを生成。
	protected override rhyme.rymFXObject O(int i, object[] o)
	{	
		// Indices 0 to 3 each create one particle class. Any other index yields null.
		switch( i ) {
		case 0: return new EeL_btl_range_fire_01p0();
		case 1: return new EeL_btl_range_fire_01p1();
		case 2: return new EeL_btl_range_fire_01p2();
		case 3: return new EeL_btl_range_fire_01p3();
		}
		return null;
	}
	
	public override uint GetStamp() { return 2014071712; }
	public override string GetName() { return "EeL_btl_range_fire_01"; }
}

} // namespace eel
