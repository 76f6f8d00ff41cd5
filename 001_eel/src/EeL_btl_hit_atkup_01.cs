/*
 * Registers a Unity component that builds one effect from a packed data string and six part
 * objects. IS hands fx_data to the base _init, and O maps part indices 0 to 5 to the matching
 * particle classes.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_hit_atkup_01")]
	public class EeL_btl_hit_atkup_01 : rymFXScript
	{


		protected override void IS()
		{
			base._init(fx_data);
		}

		/// <summary>
		/// Each call creates a new part object. Any index outside 0 to 5 yields null, and o is not
		/// used.
		/// </summary>
		protected override rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
				case 0:
					return new EeL_btl_hit_atkup_01p0();
				case 1:
					return new EeL_btl_hit_atkup_01p1();
				case 2:
					return new EeL_btl_hit_atkup_01p2();
				case 3:
					return new EeL_btl_hit_atkup_01p3();
				case 4:
					return new EeL_btl_hit_atkup_01p4();
				case 5:
					return new EeL_btl_hit_atkup_01p5();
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
			return "EeL_btl_hit_atkup_01";
		}

		/// <summary>
		/// Packed effect data, passed unchanged to _init.
		/// </summary>
		private static string fx_data = "BgMAAzEAAzEAAzMAAzQAAzIAAjQAAjMAAjMAAjMAAjMAAjMAB2VmX2FyZWFBAIAHZWZfZmlyZV9hAAdlZl9zb25pY19hAAdlZl9zb25pY19iAAdlZl9mbGFyZV9hAHgAAAAAAAAAeAAAAAIAAAAAAAAAAACAPwAAwL8AAIBADwAAAP////8AAAAAAAABABAnBQAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAmpmZP83MTD4QJwAABKsqPQAAQD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAACamZk/4C4CAKgvAAAAAAAAqC8BAAAAAAAWTgAAECcAAAAAAAAAAEA/AAAAAAAAAAD4KgEAZisAANsPyb/bD0lAAAAAAOAuAgCoLwIAAAAAAKgvAwAAAAAAFk4AABAnAAAAAAAAAABAPwAAAAAAAAAA4C4BAKgvBAAAAAAAFk4AABAnAQAAAAAAAACAPwAAAAACAAAAECcAAAAAAAAAAEA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAv+AuAQCoLwUAAAAAABZOAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAADIMgEALDMAAAAAAAABAAAAFk4AABZOAACwTwEAAAAAAAEAAAAAAAAAAACAPwAAAAAAAAAADAAGAHNlXzgwNAAAMHUAAA==";
	}
}
