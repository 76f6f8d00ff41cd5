/*
 * Registers an effect script that passes its packed setup string B to the base _init and creates
 * the particle object for each requested index.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    [AddComponentMenu("EeL/EeL_btl_crumble01_km01_a05")]
	public class EeL_btl_crumble01_km01_a05 : rymFXScript
	{
		static string	B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgMAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAEMGamZk/AABAQWYrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";

		protected  override  void  IS()
		{
			base._init( B );
		}

		protected  override  rymFXObject  O( int i, object[] o )
		{
			// Indices 0 and 1 map to the two particle classes, and any other index returns null.
			switch( i )
			{
				case 0:
					return  new  EeL_btl_crumble01_km01_a05p0();

				case 1:
					return  new  EeL_btl_crumble01_km01_a05p1();
				
				default:
					return  null;
			}
		}

		public override uint  GetStamp()
		{
			return 2014071712;
		}

		public override string  GetName()
		{
			return "EeL_btl_crumble01_km01_a05";
		}
	}
}
