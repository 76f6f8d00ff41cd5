/*
 * Registers an effect script that initialises from the embedded data B and creates its three
 * particle objects by index on request.
 */
using UnityEngine;

namespace eel
{
[AddComponentMenu("EeL/EeL_btl_crumble01_km03_a05")]
public class EeL_btl_crumble01_km03_a05 :
	rhyme.rymFXScript
{
	static string B=
"AwMxAAMAAwACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQAHZWZfcGllY2Vhbm1fYgAeAAAAHgAAAB4AAAACAAAAAACAQAAAgD/NzCxAAAAAQA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAQQAAIEAAAEBBZisAAAAAAAAAAAAAAAAAABAnAgAAAAAAAACAPwAAAAAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAGBAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA4C4BAKgvAgAAAAAAFk4AABZOAAAWTgAAsE8AADB1AAA=";
//中核
	protected override void IS( )
	{
		// The embedded string B is passed to _init during setup.
		_init( B );
	}
	protected override rhyme.rymFXObject O( int i, object[] o )
	{
		// Indices 0 to 2 create the p0, p1 and p2 particle classes; any other index returns null.
		switch( i )
		{
		case 0:
			return new EeL_btl_crumble01_km03_a05p0();
		case 1:
			return new EeL_btl_crumble01_km03_a05p1();
		case 2:
			return new EeL_btl_crumble01_km03_a05p2();
		}

		return null;
	}
	public override uint GetStamp()
	{
		return 2014071712U;
	}
	public override string GetName()
	{
		// Returns the script's own class name.
		return "EeL_btl_crumble01_km03_a05";
	}
}
}
