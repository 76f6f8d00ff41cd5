/*
 * Registers a Unity component, listed in the Add Component menu, that passes its embedded string B
 * to _init and supplies the effect's parts through the factory O. GetName and GetStamp return
 * fixed values.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	[AddComponentMenu("EeL/EeL_gacha_omen_02")]
	public class EeL_gacha_omen_02 : rymFXScript
	{
		protected override void IS()
		{
			_init(B);
		}

		private static string B = "CAMAAzEAAzMAAzIAAzUAAwADMgADAAI1YzIAAjFfMgACMwACMwACMwCAgQIxYzIAB2VmX3dpbmRfYgAHZWZfcGV0YWxfYQAHZWZfc29uaWNfYQAHZWZfbGluZV9kAAdlZl9mbGFyZV9iAAdlZl9mbGFyZV9kAIEHZWZfdGV4dF9jANIAAAAAAAAA0gAAAAIAAAAAAAAAAAAAAAAAAAAAAAAADgAAAP////8AAAAAAAABABAnBQAAAAAAAACAPwAAAAAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAABBAAAAAAOAuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAAAsSRI/R5IkPwAAAAAAAAAA+CoBAFwrAABmZuY/ZmamPwAAAADgLgMAqC8CAAAAAACoLwMAAAAAAKgvBAAAAAAAFk4AABAnAQAAAAAAAACAPwAAAAACAAAA+CoBAFwrAAAAAAAAAAAQQAAAAAAQJwAAXkmSPXPbNj8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAADA4C4BAKgvBQAAAAAAFk4AABZOAAAQJwAAG0mSPgAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAQAAAgEAAAAAAZisAANsPyT8AAAAAAAAAAOAuAQCoLwYAAAAAABZOAAAQJwAAXkmSPSQMwz0AAAAAAAAAAPgqAQBcKwAAAACAvwAAAEAAAABA4C4BAKgvBwAAAAAAFk4AABZOAACwTwAAMHUAAA==";

		/// <summary>
		/// Builds a new part object for indices 0 to 7, EeL_gacha_omen_02p0 through
		/// EeL_gacha_omen_02p7; any other index returns null.
		/// </summary>
		protected override rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
				case 0: return new EeL_gacha_omen_02p0();
				case 1: return new EeL_gacha_omen_02p1();
				case 2: return new EeL_gacha_omen_02p2();
				case 3: return new EeL_gacha_omen_02p3();
				case 4: return new EeL_gacha_omen_02p4();
				case 5: return new EeL_gacha_omen_02p5();
				case 6: return new EeL_gacha_omen_02p6();
				case 7: return new EeL_gacha_omen_02p7();
			}
			return null;
		}

		public override uint GetStamp()
		{
			return 2014071712;
		}

		public override string GetName()
		{
			return "EeL_gacha_omen_02";
		}
	};

} // namespace eel
