/*
 * Registers one effect: IS hands the serialized string B to base._init, O builds the particle
 * object for an index, and GetStamp and GetName return fixed identifying values.
 */
using UnityEngine;
using rhyme;

namespace eel {
[AddComponentMenu("EeL/EeL_btl_crumble01_km06_a04")]
public class EeL_btl_crumble01_km06_a04 : rymFXScript
{
	static private string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAsECamZk/AAAAQWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
	protected override void IS()
	{
		base._init(B);
	}

	protected override rymFXObject O(int i, object[] o)
	{
		switch (i) {
		case 0:
			return new EeL_btl_crumble01_km06_a04p0();
		case 1:
			return new EeL_btl_crumble01_km06_a04p1();
		}
		// Any index other than 0 or 1 yields null.
		return null;
	}
	
	public override uint GetStamp()
	{
		return 2014071712;
	}

	public override string GetName()
	{
		return "EeL_btl_crumble01_km06_a04";
	}
}
}
