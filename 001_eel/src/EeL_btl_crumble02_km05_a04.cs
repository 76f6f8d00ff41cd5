/*
 * Registers an effect whose behaviour comes from the encoded SCRIPT_DATA string, which IS passes
 * to _init, and builds the particle objects that O is asked for. GetName and GetStamp return fixed
 * values.
 */
using System;

using UnityEngine;

using rhyme;


namespace eel
{
	[AddComponentMenu( "EeL/EeL_btl_crumble02_km05_a04" )]
	public class EeL_btl_crumble02_km05_a04 : rymFXScript
	{
		//constructor ---------------------------------------

		public EeL_btl_crumble02_km05_a04() { }

		//function ------------------------------------------

		#region SCRIPT_DATA declaration

		private static String SCRIPT_DATA = "AwMxAAMxAAMAAjEAAjEAAjEAB2VmX3Ntb2tlX2EAgAdlZl9waWVjZV9hAFgCAAAeAAAAHgAAAAIAAAAAAIBAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAANBAAAAAAAAAMEEQJwEAAAAAAM3MTD0AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAAAAAAAAPwAAAABmKwAAAAAAAAAAAADbD8m/4C4BAKgvAAAAAAAAFk4AABZOAAAQJwIAmpkZPs3MTD4AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAAAAAAAAPwAAAABmKwAAAAAAAAAAAADbD8m/4C4BAKgvAQAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAGYrAADbD8k/AAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";


		#endregion

		protected override void IS() {
			_init( SCRIPT_DATA );
		}

		/// <summary>
		/// Index 0 builds EeL_btl_crumble02_km05_a04p0, index 1 builds the p1 class and index 2
		/// builds the p2 class. Any other index returns null, so no object is created for it.
		/// </summary>
		protected override rymFXObject O( int index, object[] option ) {
			switch ( index ) {
				case 0:
				return new EeL_btl_crumble02_km05_a04p0();
				case 1:
				return new EeL_btl_crumble02_km05_a04p1();
				case 2:
				return new EeL_btl_crumble02_km05_a04p2();
			}
			return null;
		}

		public override UInt32 GetStamp() {
			return 2014071712U;
		}

		public override String GetName() {
			return "EeL_btl_crumble02_km05_a04";
		}
	}
} //namespace eel
