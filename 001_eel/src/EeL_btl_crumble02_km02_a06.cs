/*
 * Registers an effect script component. IS passes the embedded Data string to _init, and O builds
 * the part object for each index from 0 to 3. GetStamp returns a fixed stamp, and GetName returns
 * the script's name.
 */
using System;using UnityEngine;using rhyme;namespace eel{
/// <summary>
/// Unity lists this component in the Add Component menu under this path.
/// </summary>
[AddComponentMenu("EeL/EeL_btl_crumble02_km02_a06")]
public class EeL_btl_crumble02_km02_a06 : rhyme.rymFXScript{
const string Data="BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQCAgVgCAAAeAAAAHgAAAAIAAAAAA"+
"IDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAJDAzczMPQAAc"+
"EEQJwAAAAAAPgAAwD4AAAAAAAAAAPgqAQBmKwAA2w/JPwAAAADbD8k/4C4CAKgvAAAAAAAAqC8BAAAAAAAWTgAAECcAADMzMz6amdk+AAAAAAAAAAD4KgIAXCsAAAAAgMAAAAAAAADwwGYrAADbD8k/AAAAAAAAAADgLgIAqC8CAAAAAACoLwMAAAAAABZOAAAWTgAAsE8AADB1AAA=";
protected override void IS(){_init(Data);}
/// <summary>
/// Index 0 to 3 returns a new instance of the matching part class, and any other index returns
/// null.
/// </summary>
protected override rymFXObject O(int i,object[]o){switch(i){
case 0:return new EeL_btl_crumble02_km02_a06p0();
case 1:return new EeL_btl_crumble02_km02_a06p1();
case 2:return new EeL_btl_crumble02_km02_a06p2();
case 3:return new EeL_btl_crumble02_km02_a06p3();
}return null;}
public override uint GetStamp(){return 2014071712u;}
public override string GetName(){return "EeL_btl_crumble02_km02_a06";}
}}
