/*
 * Registers an effect script named EeL_slot_bakuso_01: IS hands the encoded data string to _init,
 * and O creates plug object 0 or 1 by index, returning null for any other index.
 */
using UnityEngine;
namespace eel {
[AddComponentMenu ( "EeL/EeL_slot_bakuso_01" ) ]
public class EeL_slot_bakuso_01 : rhyme.rymFXScript {
static private	string B="AgMxAAMxAAI1AAI1AAdlZl9iYWt1c29tb2RlAIB4AAAAAAAAAHgAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8BAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAABSQwAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAEbDAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";
override protected void	IS() {
_init ( B );
}	//	Init
override protected rhyme.rymFXObject	O	(	int	i, object [] o )	{
switch ( i ) {
case 0	:	return	new eel.EeL_slot_bakuso_01p0  ();
case 1	:	return	new eel.EeL_slot_bakuso_01p1  ();
default	:	return  null;
}
}	//	rymFXObject CreatePlug
/// <summary>
/// GetStamp returns a fixed value, and GetName matches the class name.
/// </summary>
public override uint  GetStamp() { return 2014071712u;
}
public override string  GetName() { return "EeL_slot_bakuso_01"; }
}
}
