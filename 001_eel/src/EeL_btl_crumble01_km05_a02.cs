/*
 * Sets up an effect component. IS hands the encoded string B to the base initializer, and O builds
 * the particle object for index 0 or 1 from the two km05_a02 particle classes, returning null for
 * any other index.
 */
using System;
using UnityEngine;
using rhyme;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_crumble01_km05_a02")]
	public class EeL_btl_crumble01_km05_a02 : rymFXScript
	{
		private static string B = "AgMAAzEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgECamZk/AADAP2YrAAAAAAAA2w/JPwAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAsE8AADB1AAA=";
		protected override void IS()
		{
			base._init( B );
		}
		
		/// <summary>
		/// Each call returns a new instance, so repeated requests for one index never share an
		/// object.
		/// </summary>
		protected override rymFXObject O( int i,object[] o )
		{
			switch( i ){
				case 0:
				return new EeL_btl_crumble01_km05_a02p0();
				case 1:
				return new EeL_btl_crumble01_km05_a02p1();
				default:
				return null;
			}
		}
		
		public override UInt32 GetStamp()
		{
			return 2014071712;
		}
		
		public override string GetName()
		{
			return "EeL_btl_crumble01_km05_a02";
		}
	}
}
