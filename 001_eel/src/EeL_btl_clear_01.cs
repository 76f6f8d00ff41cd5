/*
 * A Unity component for one effect. IS hands the embedded data string to base._init, and O builds
 * the part object for each index 0 to 5 as the rhyme.rymFXScript base requests them.
 */
namespace eel
{
	/// <summary>
	/// Lists the component under EeL in Unity's Add Component menu.
	/// </summary>
	[UnityEngine.AddComponentMenu("EeL/EeL_btl_clear_01")]
	public class EeL_btl_clear_01 : rhyme.rymFXScript
	{
		static string data = "BgMAAwADAAMAAwADAAIxXzIAgAI1YzIAggI1AAI1AAdlZl90ZXh0X2QAgICAgICWAAAAAAAAAJYAAAACAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAABAnAgAAAAAAAACAPwAAAAAAAAAA+CoBAN4rAAADAAAAAAAAAGZmZj8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoMIAAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAzcxMPgAAgD8AAAAAAAAAAPgqAQBcKwAAAACgQgAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwIAn6qqPgAAgD8AAAAAAAAAAPgqAQDeKwAABAAAAAAAAAAAAIA+mpmZPgAAgD8AAIA/AAAAAAAAAAAAAIA/AACAPwAAAADNzEw+AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/ECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAA0MEAAAAAAAAAAOAuAQCoLwIAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAADQQQAAAAAAAAAA4C4BAKgvAwAAAAAAFk4AABZOAAAQJwIAFxERPzMzMz8AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAANDBAAAAAAAAAADgLgEAqC8EAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAA0EEAAAAAAAAAAOAuAQCoLwUAAAAAABZOAAAWTgAAFk4AALBPAAAwdQAA";

		protected override void IS()
		{
			base._init( data );
		}

		protected override rhyme.rymFXObject O( int i, object[] o )
		{
			switch (i) {
				case 0: return new EeL_btl_clear_01p0();
				case 1: return new EeL_btl_clear_01p1();
				case 2: return new EeL_btl_clear_01p2();
				case 3: return new EeL_btl_clear_01p3();
				case 4: return new EeL_btl_clear_01p4();
				case 5: return new EeL_btl_clear_01p5();
			}
			// Any index outside 0 to 5 gets null.
			return null;
		}

		/// <summary>
		/// Returns a fixed stamp value, and GetName returns the effect's fixed name.
		/// </summary>
		public override uint GetStamp()
		{
			return 2014071712;
		}

		public override string GetName()
		{
			return "EeL_btl_clear_01";
		}
	}
}
