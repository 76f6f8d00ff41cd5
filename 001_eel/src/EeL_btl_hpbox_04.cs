/*
 * Effect script listed under the EeL component menu. IS hands the embedded string B to the base
 * initialiser. O is the factory: it builds a new 04p0, 04p1 or 04p2 object for index 0, 1 or 2 and
 * returns null for any other index. GetStamp and GetName return fixed values.
 */
namespace eel
{
[UnityEngine.AddComponentMenu("EeL/EeL_btl_hpbox_04")]
public class EeL_btl_hpbox_04 : rhyme.rymFXScript {
	private readonly static string	B = "AwMzAAM0AAMxAAI1YzIAgAI1AAAHZWZfcGllY2Vhbm1fYwAHZWZfc29uaWNfYQAeAAAAHgAAAB4AAAACAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAK5CAABwwQAAoMHgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAXCsAAAAAsEIAAIDBAACgweAuAgCoLwEAAAAAAKgvAgAAAAAAFk4AABZOAACwTwAAMHUAAA==";

	protected override void		IS()
	{
		base._init( B );
	}

	protected override rhyme.rymFXObject	O( int i, params object[]	o )
	{
		switch ( i ) {

		case 0 :
			return new eel.EeL_btl_hpbox_04p0( );

		case 1 :
			return new eel.EeL_btl_hpbox_04p1( );

		case 2 :
			return new eel.EeL_btl_hpbox_04p2( );

		default:
			return null;
		}
	}

	public override uint	GetStamp()
	{
		return 2014071712;
	}
	public override string	GetName()
	{
		return "EeL_btl_hpbox_04";
	}

}
}
