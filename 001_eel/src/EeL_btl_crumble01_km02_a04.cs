/*
 * Effect component that passes an encoded data string to _init from IS and builds its six particle
 * parts on request through O, which maps indices 0 to 5 to the matching part classes.
 */
using UnityEngine;
using rhyme;

namespace eel
{

	[AddComponentMenu("EeL/EeL_btl_crumble01_km02_a04")]
	public class EeL_btl_crumble01_km02_a04 : rymFXScript
	{
		/// <summary>
		/// Encoded effect data, passed as-is to _init and not parsed in this class.
		/// </summary>
		static string B = "BgMxAAMAAzEAAwADMQADAAIxAAIxAAIxAAIxAAIxAAIxAAdlZl9zbW9rZV9hAAdlZl9waWVjZWFubV9iAICBgIEeAAAAHgAAAB4AAAACAAAAAACAQAAAgD/NzCxAAAAAQA4AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAACAQAAAwD8AAEBBZisAAAAAAADbD8k/AAAAABAnAgAAAAAAAACAPwAAAAAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAJBAAAAAABAnAAAAAAAAAAAAPwAAAAAAAAAA+CoBAGYrAAAAAAAA2w/JPwAAAADgLgEAqC8CAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8DAAAAAAAWTgAAFk4AABAnAgAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAzM3NAAACQQM3MTD9mKwAAAAAAANsPSb8AAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwQAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwUAAAAAABZOAAAWTgAAFk4AALBPAAAwdQAA";

		protected override void IS()
		{
			_init(B);
		}

		protected override rymFXObject O(int i, object[] o)
		{
			// The index selects a part class; o is not read, and any index outside 0-5 yields
			// null.
			switch(i)
			{
				case 0: return new EeL_btl_crumble01_km02_a04p0();
				case 1: return new EeL_btl_crumble01_km02_a04p1();
				case 2: return new EeL_btl_crumble01_km02_a04p2();
				case 3: return new EeL_btl_crumble01_km02_a04p3();
				case 4: return new EeL_btl_crumble01_km02_a04p4();
				case 5: return new EeL_btl_crumble01_km02_a04p5();
			}
			return null;
		}

		public override uint GetStamp()
		{
			return 2014071712;
		}

		public override string GetName()
		{
			// Same text as the last segment of the component menu entry.
			return("EeL_btl_crumble01_km02_a04");
		}
	}

}
