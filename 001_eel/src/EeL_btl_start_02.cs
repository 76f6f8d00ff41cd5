/*
 * Defines the Unity component for an effect built from a packed data string and twelve particle
 * classes. The base calls IS to hand the string B to _init, and calls O to create a child object
 * for each index it needs. GetName supplies the effect's identifier.
 */
using UnityEngine;
namespace eel{
/// <summary>
/// Lists the script under EeL in Unity's Add Component menu.
/// </summary>
[AddComponentMenu("EeL/EeL_btl_start_02")]
public class EeL_btl_start_02 : rhyme.rymFXScript{
/// <summary>
/// The packed effect description, passed as-is to base._init in IS and not read anywhere else in
/// this class.
/// </summary>
private static string B="DAMAAwADAAMAAwADAAMAAwADAAMAAwADAAIxXzQAgICAAjUAAjUAAjUAAjUAAjVjMgCIiIgHZWZfdGV4dF9kAICAgICAgICAgICAlgAAAAAAAACWAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAPAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAAQJwQAAAAAAAAAgD8AAAAAAAAAAPgqAQDeKwAABAAAAAAAAAAAAAA/zcxMPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAQD8AAAAAAACAPwAAgD8AAAAAAAAAAAAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAcMMAAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAzczMPQAAgD8AAAAAAAAAAPgqAQBcKwAAAACgwgAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABAnAADNzEw+AACAPwAAAAAAAAAA+CoBAFwrAAAAAKBCAAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAECcAAJqZmT4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAcEMAAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAWTgAAECcEAPru7j6amRk/AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwwwAAAAAAAAAA4C4BAKgvBAAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAKDCAAAAAAAAAADgLgEAqC8FAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoEIAAAAAAAAAAOAuAQCoLwYAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwQwAAAAAAAAAA4C4BAKgvBwAAAAAAFk4AABZOAAAQJwQAzczMPvru7j4AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAHDDAAAAAAAAAADgLgEAqC8IAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoMIAAAAAAAAAAOAuAQCoLwkAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAACgQgAAAAAAAAAA4C4BAKgvCgAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAHBDAAAAAAAAAADgLgEAqC8LAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
protected override void IS(){// Init section
base._init(B);
}//IS()
/// <summary>
/// Maps an index from the base to a new particle object: 0 through 11 give the matching p class,
/// and any other index returns null. The array o is not used.
/// </summary>
protected override rhyme.rymFXObject O(int i,object[] o){
switch(i){
case 0: return new EeL_btl_start_02p0();
case 1: return new EeL_btl_start_02p1();
case 2: return new EeL_btl_start_02p2();
case 3: return new EeL_btl_start_02p3();
case 4: return new EeL_btl_start_02p4();
case 5: return new EeL_btl_start_02p5();
case 6: return new EeL_btl_start_02p6();
case 7: return new EeL_btl_start_02p7();
case 8: return new EeL_btl_start_02p8();
case 9: return new EeL_btl_start_02p9();
case 10: return new EeL_btl_start_02p10();
case 11: return new EeL_btl_start_02p11();
default: break;
}//switch(i)
return null;
}//O()
//
public override uint GetStamp(){ return 2014071712u;}
/// <summary>
/// The name returned here matches both the class name and its menu entry.
/// </summary>
public override string GetName(){ return "EeL_btl_start_02";}
}//class
}//namespace
