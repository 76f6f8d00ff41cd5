/*
 * Registers the EeL_btl_hit_kiai_01 effect as a Unity component on rymFXScript. It supplies the
 * effect's embedded data string to the base and a factory that builds its eight part objects by
 * index.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    [AddComponentMenu("EeL/EeL_btl_hit_kiai_01")]
	public class EeL_btl_hit_kiai_01 : rymFXScript
	{
		/// <summary>
		/// Effect data handed unchanged to base._init; this class reads it nowhere else.
		/// </summary>
		static string bin_ = 
			"CAMAAzEAAzEAAzIAAzQAAzMAAzYAAzQAAjQAAjMAAjMAAjNfMgACNAACMwACMwACMwAHZWZfYXJlYUEA" +
			"gAdlZl9lbGVjX2EAB2VmX2xpbmVfZAAHZWZfZmxhcmVfYgAHZWZfZmxhcmVfYQAHZWZfZmxhc2hfYgAHZW" +
			"Zfc29uaWNfYQBaAAAAAAAAAFoAAAACAAAAAAAAAAAAgD8AAMC/AACAQA8AAAD/////AAAAAAAAAQAQJwUA" +
			"AAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAJqZmT/NzEw+ECcAAHKICD4AAIA/AAAAAAAAAAD4KgEAXC" +
			"sAAAAAAAAAAAAAmpmZP+AuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAAByiAg+AACAPwAAAAAAAAAA4C4B" +
			"AKgvAgAAAAAAFk4AABAnAABwC7Y9sKoqPwAAAAAAAAAA4C4BAKgvAwAAAAAAFk4AABAnAgAAAAAAAACAPw" +
			"AAAAACAAAAECcAAMGqKj4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAv+AuAwCoLwQAAAAAAKgv" +
			"BQAAAAAAqC8GAAAAAAAWTgAAECcAAAAAAABwC7Y9AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAv+AuAQ" +
			"CoLwcAAAAAABZOAAAWTgAAECcAAMGqKj4AAIA/AAAAAAAAAADIMgEALDMAAAAAAAABAAAAFk4AABZOAACw" +
			"TwEAAAAAAAEAAAAAAAAAAACAPwAAAAAAAAAADAAGAHNlXzg0MwAAMHUAAA==";

        /// <summary>
        /// Initialization hook that passes bin_ to the base loader.
        /// </summary>
        protected override void IS()
		{
			base._init(bin_);
		}
		/// <summary>
		/// Builds a new part for indices 0 through 7, each mapped to the class with the same
		/// number; the params array o is ignored.
		/// </summary>
		protected override rymFXObject O(int i, params object[] o)
		{
			switch (i)
			{
				case ( 0 ):
					return new EeL_btl_hit_kiai_01p0();
				case ( 1 ):
					return new EeL_btl_hit_kiai_01p1();
				case ( 2 ):
					return new EeL_btl_hit_kiai_01p2();
				case ( 3 ):
					return new EeL_btl_hit_kiai_01p3();
				case ( 4 ):
					return new EeL_btl_hit_kiai_01p4();
				case ( 5 ):
					return new EeL_btl_hit_kiai_01p5();
				case ( 6 ):
					return new EeL_btl_hit_kiai_01p6();
				case ( 7 ):
					return new EeL_btl_hit_kiai_01p7();
				// Any other index yields null, so no part is created for it.
				default:
					return null;
			}
		}
		public override uint GetStamp()
		{
			return 2014071712;
		}
		public override string GetName()
		{
			return "EeL_btl_hit_kiai_01";
		}
	}
}
