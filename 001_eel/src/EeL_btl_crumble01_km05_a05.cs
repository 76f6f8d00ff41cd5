using UnityEngine;
using rhyme;
using Random = System.Random;



//## clsdef EeL_btl_crumble01_km05_a05
namespace eel {
/// <summary>
/// The AddComponentMenu attribute exposes the script in Unity's Add Component menu under this path.
/// </summary>
[AddComponentMenu("EeL/EeL_btl_crumble01_km05_a05")]
//## extends rhyme.rymFXScript
public class EeL_btl_crumble01_km05_a05 : rymFXScript
{
//## decl
//## end



//## constructor()
public EeL_btl_crumble01_km05_a05()
//## body
{
}
//## end



//## method_body void IS();
override protected void IS()
{
	// The packed settings in s_data describe the effect objects that O builds.
	_init(s_data);
}
//## end



//## method_body rymFXObject O(int i, object[] o)
override protected rymFXObject O(int i, object[] o)
{
	// Indices 0 and 1 map to the two emitters. Any other index yields null.
	switch (i) {
		case 0: return new EeL_btl_crumble01_km05_a05p0();
		case 1: return new EeL_btl_crumble01_km05_a05p1();
		default: return null;
	}
}
//## end



//## method_body uint GetStamp()
override public uint GetStamp()
{
	// A fixed version stamp. It must change whenever s_data or the emitters change.
	return 2014071712;
}
//## end



//## method_body string GetName()
override public string GetName()
{
	return "EeL_btl_crumble01_km05_a05";
}
//## end



static string s_data = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAA0MAAAMA/AAA4QWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
}
}
//## end
