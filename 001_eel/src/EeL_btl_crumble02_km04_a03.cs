/*
 * Component that sets up an effect by passing the encoded string B to _init from IS. The O factory
 * then turns part indices 0 to 5 into part objects, and only part 1 receives the argument array.
 * GetStamp and GetName report the effect's fixed stamp and name.
 */
using System;
using UnityEngine;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_crumble02_km04_a03")]
	public class EeL_btl_crumble02_km04_a03 : rhyme.rymFXScript
	{
		static String ms_fx_name = "EeL_btl_crumble02_km04_a03";
		static String B = "BgMAAwADMQADMgADAAMxAAIzAAIxAAIzAAIxAAIxAAIzAAdlZl9lbGVjX2EAB2VmX3Ntb2tlX2EAB2VmX2ZsYXJlX2IAgQdlZl9waWVjZWFubV9iAIJ4AAAAPAAAAHgAAAABAAAAAACAwAAAgD/NzCxAAAAAQA4AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAACAwJqZmT/NzCxAZisAAAAAAADbD8m/AAAAABAnAAAAAAAAAAAAPgAAAAAAAAAA4C4BAKgvAAAAAAAAFk4AABAnAAAAAAA/AACAPwAAAAAAAAAA4C4BAKgvAQABAAAAsi8AAAQAAAAAAAAA2A/JP5YKBj8AAAAAzczMPQAAAACoLwIAAAAAABZOAAAQJwAAAAAAAAAAAD4AAAAAAAAAAOAuAwCoLwMAAAAAAKgvBAAAAAAAqC8FAAAAAAAWTgAAFk4AALBPAAAwdQAA";
		protected override void IS()
		{
			_init(B);
		}

		/// <summary>
		/// Any index outside 0 to 5 yields null.
		/// </summary>
		protected override rhyme.rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
			case 0: return new EeL_btl_crumble02_km04_a03p0();
			case 1: return new EeL_btl_crumble02_km04_a03p1(o);
			case 2: return new EeL_btl_crumble02_km04_a03p2();
			case 3: return new EeL_btl_crumble02_km04_a03p3();
			case 4: return new EeL_btl_crumble02_km04_a03p4();
			case 5: return new EeL_btl_crumble02_km04_a03p5();
			}
			return null;
		}

		public override uint GetStamp()
		{
			return 2014071712u;
		}

		public override String GetName()
		{
			return ms_fx_name;
		}
	}
}
