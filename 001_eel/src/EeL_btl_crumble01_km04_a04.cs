/*
 * A Unity component for an effect. IS passes the encoded data string B to the base class, and O
 * builds the particle object the base class asks for by index.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	[ AddComponentMenu( "EeL/EeL_btl_crumble01_km04_a04" ) ]
	public class EeL_btl_crumble01_km04_a04 : rymFXScript
	{
		//--------------------------------------------------------
		private static string B = "AgMyAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlYW5tX2IAHgAAAB4AAAAeAAAAAgAAAJqZiUDNzIw/AADQQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAJqZiUDNzIw/AADQQBAnAAAAAAAAAAAAPwAAAAAAAAAA4C4CAKgvAAAAAAAAqC8BAAAAAAAWTgAAFk4AALBPAAAwdQAA";

		//--------------------------------------------------------
		protected override void IS()
		{
			base._init( B );
		}

		//--------------------------------------------------------
		protected override rymFXObject O( int i, object[] o )
		{
			// Index 0 or 1 creates the matching emitter class. Any other index returns null.
			switch( i )
			{
				case 0: return new EeL_btl_crumble01_km04_a04p0();
				case 1: return new EeL_btl_crumble01_km04_a04p1();
			}

			return null;
		}
		
		//--------------------------------------------------------
		public override uint GetStamp() { return 2014071712; }
		public override string GetName() { return "EeL_btl_crumble01_km04_a04"; }
	}
}
