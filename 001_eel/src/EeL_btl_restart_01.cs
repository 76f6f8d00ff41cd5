/*
 * Component for an effect script: IS passes the encoded data string to the base class's _init. O
 * builds a new part object for a given index, and the two getters return a fixed stamp and the
 * effect's name.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	/// <summary>
	/// Lists the component under EeL/EeL_btl_restart_01 in Unity's Add Component menu.
	/// </summary>
	[AddComponentMenu("EeL/EeL_btl_restart_01")]
	public class EeL_btl_restart_01 : rymFXScript
	{
		/// <summary>
		/// Encoded effect data, passed to _init exactly as it is.
		/// </summary>
		private static string B = "DAMAAwADAAMAAwADAAMAAwADAAMAAwADAAIxXzQAgICAAjUAAjUAAjUAAjUAAjVjMgCIiIgHZWZfdGV4dF9kAICAgICAgICAgICAlgAAAAAAAACWAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAIAECcCAAAAAAAAAIA/AAAAAAAAAAAQJwQAAAAAAAAAgD8AAAAAAAAAAPgqAQDeKwAABAAAAAAAAAAAAAA/zcxMPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAAA/AAAAAAAAgD8AAAAAAAAAAAAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAcMMAAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAcogIPgAAgD8AAAAAAAAAAPgqAQBcKwAAAACgwgAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABAnAACUiIg+AACAPwAAAAAAAAAA+CoBAFwrAAAAAKBCAAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAECcAAM3MzD4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAcEMAAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAWTgAAECcEAPru7j6amRk/AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwwwAAAAAAAAAA4C4BAKgvBAAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAKDCAAAAAAAAAADgLgEAqC8FAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoEIAAAAAAAAAAOAuAQCoLwYAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwQwAAAAAAAAAA4C4BAKgvBwAAAAAAFk4AABZOAAAWTgAAECcEAM3MzD767u4+AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwwwAAAAAAAAAA4C4BAKgvCAAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAKDCAAAAAAAAAADgLgEAqC8JAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoEIAAAAAAAAAAOAuAQCoLwoAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwQwAAAAAAAAAA4C4BAKgvCwAAAAAAFk4AABZOAACwTwAAMHUAAA==";

        /// <summary>
        /// Initialisation hook that feeds B to _init.
        /// </summary>
        protected override void IS()
        {
            _init( B );
        }

		/// <summary>
		/// Indices 0 to 11 each return a new instance of the matching part class; any other index
		/// gives null.
		/// </summary>
		protected override rymFXObject O( int i, object[] o )
		{
            switch ( i )
			{
                case 0: return new EeL_btl_restart_01p0();
                case 1: return new EeL_btl_restart_01p1();
                case 2: return new EeL_btl_restart_01p2();
                case 3: return new EeL_btl_restart_01p3();
                case 4: return new EeL_btl_restart_01p4();
                case 5: return new EeL_btl_restart_01p5();
                case 6: return new EeL_btl_restart_01p6();
                case 7: return new EeL_btl_restart_01p7();
                case 8: return new EeL_btl_restart_01p8();
                case 9: return new EeL_btl_restart_01p9();
                case 10: return new EeL_btl_restart_01p10();
                case 11: return new EeL_btl_restart_01p11();
				default: return null;
			}
        }

        /// <summary>
        /// Returns a fixed stamp value.
        /// </summary>
        public override UInt32 GetStamp()
        {
            return 2014071712;
        }

        /// <summary>
        /// Returns the effect's name, which matches the class name and the menu entry.
        /// </summary>
        public override string GetName()
        {
            return "EeL_btl_restart_01";
        }
	}
}
