/*
 * Registers one effect. IS initialises the base from the embedded fx_data string, and O returns a
 * new particle layer for index 0 or 1 and null for any other index. GetName and GetStamp return
 * fixed identifiers.
 */
using UnityEngine;
using rhyme;
using rhyme.rar;
namespace eel{
[AddComponentMenu("EeL/EeL_btl_crumble01_km03_a03")]
public class EeL_btl_crumble01_km03_a03:rymFXScript{
public EeL_btl_crumble01_km03_a03(){}
private static string fx_data = "AgMxAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlYW5tX2IAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgMAAAMA/AAAgQGYrAAAAAAAA2w/JvwAAAAAQJwIAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAAAAAPwAAAAAAAAAA+CoBAGYrAAAAAAAA2w/JPwAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
protected override void IS() {
	base._init(fx_data);
}
protected override rymFXObject O(int i, params object[] o) {
	switch(i){
	case 0: return new EeL_btl_crumble01_km03_a03p0();
	case 1: return new EeL_btl_crumble01_km03_a03p1();
	}
	return null;
}
public override uint GetStamp() {
	return 2014071712u;
}
public override string GetName(){
	return "EeL_btl_crumble01_km03_a03";
}
}
}
