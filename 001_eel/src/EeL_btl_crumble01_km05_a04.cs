/*
 * Registers an effect script: IS hands an encoded data string to _init, and O works as a factory
 * that returns the p0 particle class for index 0 and the p1 class for index 1.
 */
using rhyme;
namespace eel
{
	[UnityEngine.AddComponentMenu("EeL/EeL_btl_crumble01_km05_a04")]
	public class EeL_btl_crumble01_km05_a04 : rymFXScript
	{
		static string data = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAoEAAAABAAAAwQWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAQAAAAAAFk4AABZOAACwTwAAMHUAAA==";
		protected override void IS()
		{
			_init(data);
		}
		protected override rymFXObject O(int index, object[] args)
		{
			switch (index)
			{
			case 0:
				return new EeL_btl_crumble01_km05_a04p0();
			case 1:
				return new EeL_btl_crumble01_km05_a04p1();
			// Any other index yields no object.
			default:
				return null;
			}
		}
		public override uint GetStamp()
		{
			return 2014071712u;
		}
		public override string GetName()
		{
			return "EeL_btl_crumble01_km05_a04";
		}
	}
}
