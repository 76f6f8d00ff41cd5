/*
 * Registers an effect built from three particle parts. IS passes the packed string B to _init, and
 * O builds part 0, 1 or 2 by index, returning null for any other index.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;
	
	[AddComponentMenu("EeL/EeL_btl_crumble01_km03_a06")]
	public class EeL_btl_crumble01_km03_a06 : rymFXScript
	{
	    protected override void IS()
	    {
	    	this._init( B );
	    }
	    
	    protected override rymFXObject O( int i, object[] o )
	    {
	    	switch ( i )
	    	{
	    	case 0:
	    		return new EeL_btl_crumble01_km03_a06p0();
				case 1:
					return new EeL_btl_crumble01_km03_a06p1();
				case 2:
					return new EeL_btl_crumble01_km03_a06p2();
	    	}
	    	return null;
	    }

	    /// <summary>
	    /// Fixed values that identify this effect script.
	    /// </summary>
	    public override uint GetStamp()
	    {
			return 2014071712;
		}
	    public override string GetName()
	    {
			return "EeL_btl_crumble01_km03_a06";
		}
		
		static string	B = "AwMxAAMAAwACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2Vhbm1fYgCBHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAEMEAACBAAABAQWYrAAAAAAAAAAAAAAAAAAAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAADAPwAAAAAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAGBAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA4C4BAKgvAgAAAAAAFk4AABZOAAAWTgAAsE8AADB1AAA=";
		
	}
}
