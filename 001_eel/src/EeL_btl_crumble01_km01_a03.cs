/*
 * Registers a scripted effect whose encoded data string goes to the base initializer. Its object
 * factory builds one of two emitter classes for index 0 or 1 and returns null for any other index.
 */
using UnityEngine;
using rhyme;

namespace eel {
//------------------------------------------------------------
// EeL_btl_crumble01_km01_a03
//------------------------------------------------------------
[AddComponentMenu("EeL/EeL_btl_crumble01_km01_a03")]
public class EeL_btl_crumble01_km01_a03 : rhyme.rymFXScript
{
	/// <summary>
	/// Opaque encoded data, handed unchanged to _init by IS.
	/// </summary>
	static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgMAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgMCamZk/AACAv2YrAAAAAAAA2w/JvwAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";
	protected override void IS() { base._init(B); }
	protected override rhyme.rymFXObject O(int i, object[] o) {
		switch (i) {
		case 0: return new EeL_btl_crumble01_km01_a03p0();
		case 1: return new EeL_btl_crumble01_km01_a03p1();
		}
		return null;
	}
	public override uint GetStamp()
	{
		return 2014071712;
	}
	public override string GetName()
	{
		return "EeL_btl_crumble01_km01_a03";
	}
}
}
