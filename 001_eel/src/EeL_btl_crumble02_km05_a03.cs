/*
 * Registers an effect whose behaviour comes from the encoded SCRIPT_DATA string, which IS hands to
 * _init, and creates its particle object. O returns a new EeL_btl_crumble02_km05_a03p0 for index 0
 * and null for any other index, while GetName and GetStamp return fixed values.
 */
using System;

using UnityEngine;

using rhyme;


namespace eel
{
	[AddComponentMenu( "EeL/EeL_btl_crumble02_km05_a03" )]
	public class EeL_btl_crumble02_km05_a03 : rymFXScript
	{
		//constructor ---------------------------------------

		public EeL_btl_crumble02_km05_a03() { }


		//member --------------------------------------------

		#region SCRIPT_DATA declaration

		private static String SCRIPT_DATA = "AQMxAAIxAAdlZl9zbW9rZV9hAFgCAAAeAAAAHgAAAAIAAAAAAIBAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAQAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAIDAmpmZPwAAQEBmKwAAAAAAANsPyb8AAAAAECcAAAAAAADNzEw9AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwAAAAAAABZOAAAWTgAAsE8AADB1AAA=";


		#endregion

		//function ------------------------------------------

		protected override void IS() {
			_init( SCRIPT_DATA );
		}

		protected override rymFXObject O( int index, object[] option ) {
			switch ( index ) {
				case 0:
				return new EeL_btl_crumble02_km05_a03p0();
			}
			return null;
		}

		public override UInt32 GetStamp() {
			return 2014071712U;
		}

		public override String GetName() {
			return "EeL_btl_crumble02_km05_a03";
		}
	}
} //namespace eel
