/*
 * Effect script listed under the EeL component menu. IS hands the embedded string B to the base
 * initialiser. O is the factory: it returns a new 03p0 object for index 0, a new 03p1 for index 1,
 * and null for any other index.
 */
namespace eel
{
[UnityEngine.AddComponentMenu("EeL/EeL_btl_hpbox_03")]
public class EeL_btl_hpbox_03 : rhyme.rymFXScript {
	private readonly static string	B = "AgMzAAM0AAI1YzIAAjFjMgAHZWZfdGVhbV9ocF9hAIAKAAAAAAAAAAoAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAK5CAABwwQAAcMHgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAsEIAAIDBAABwweAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";

	protected override void		IS()
	{
		base._init( B );
	}

	protected override rhyme.rymFXObject	O( int i, params object[]	o )
	{
		switch ( i ) {

		case 0 :
			return new eel.EeL_btl_hpbox_03p0( );

		case 1 :
			return new eel.EeL_btl_hpbox_03p1( );

		default:
			return null;
		}
	}

	public override uint	GetStamp()
	{
		// Fixed stamp value reported to the base class.
		return 2014071712;
	}
	public override string	GetName()
	{
		return "EeL_btl_hpbox_03";
	}

}
}
