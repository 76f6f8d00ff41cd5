/*
 * Registers the effect script: IS passes the encoded list B to _init, and O builds the particle
 * object for each index.
 */
using UnityEngine;
using rhyme;

namespace eel
{
[AddComponentMenu("EeL/EeL_btl_crumble02_km06_a06")]
public class EeL_btl_crumble02_km06_a06 : rymFXScript
{
	static string B="AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAsMCamZk/AAAAQWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAM3MTD0AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAM3MTD0AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
	protected override void IS(){base._init(B);}	// set list
	protected override rymFXObject O(int i, object[] o)	// create script object
	{
		switch (i)
		{
			// Indices 0 and 1 map to the a06 emitters p0 and p1, and any other index returns null.
			case 0: return new EeL_btl_crumble02_km06_a06p0();
			case 1: return new EeL_btl_crumble02_km06_a06p1();
		default: return null;}
	}// O()
	/// <summary>
	/// These return fixed values that are given to the base class.
	/// </summary>
	public override uint GetStamp() { return 2014071712; }
	public override string GetName() { return "EeL_btl_crumble02_km06_a06"; }
}// class EeL_btl_crumble02_km06_a06



}// namespace eel
