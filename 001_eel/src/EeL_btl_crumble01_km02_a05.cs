/*
 * Registers an effect whose setup data is the encoded string B. IS hands that data to _init, and O
 * creates the emitter object for a given index: a05p0 for 0, a05p1 for 1, and null for any other
 * index. GetName returns the effect's name.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_crumble01_km02_a05")]
	public class EeL_btl_crumble01_km02_a05 : rymFXScript
	{
		private static string B = "AgMxAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlYW5tX2IAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgEAAAMA/AACgQWYrAAAAAAAA2w/JPwAAAAAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAkEAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAFk4AALBPAAAwdQAA";

		protected override void IS()
		{
			base._init(EeL_btl_crumble01_km02_a05.B);
		}

		protected override rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
			case 0:
				return new EeL_btl_crumble01_km02_a05p0();
			case 1:
				return new EeL_btl_crumble01_km02_a05p1();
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
			return "EeL_btl_crumble01_km02_a05";
		}
	}
}
