/*
 * A component that builds one effect from an encoded definition string and creates its two
 * particle emitters on request by index.
 */
using UnityEngine;

namespace eel
{
	/// <summary>
	/// Listed in the editor's Add Component menu.
	/// </summary>
	[AddComponentMenu("EeL/EeL_btl_crumble02_km03_a05")]
	public class EeL_btl_crumble02_km03_a05 : rhyme.rymFXScript
	{
		private static string	thiz_str = "AgMxAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgMAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAAEEAAIA/AABIQWYrAAAAAAAAAAAAAAAAAAAQJwIAzcxMPc3MzD0AAAAAAAAAAPgqAQBcKwAAAAAAwAAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAAAAAAAAAAACAv2YrAAAAAAAAAAAAANsPyT/gLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";

		protected override void IS()
		{
			// The encoded definition goes to the base class during initialisation.
			base._init( thiz_str );
		}

		protected override rhyme.rymFXObject O( int i , object[] o )
		{
			// Indices 0 and 1 create the two particle classes; any other index returns null.
			switch( i ){
			case 0:
				return new	eel.EeL_btl_crumble02_km03_a05p0();
			case 1:
				return new	eel.EeL_btl_crumble02_km03_a05p1();
			default:
				return null;
			}
		}

		public override uint  GetStamp()
		{
			return	2014071712; //YMD
		}

		public override string  GetName()
		{
			return	"EeL_btl_crumble02_km03_a05";
		}
	}
}
