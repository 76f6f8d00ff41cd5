/*
 * Unity component for the bike smoke effect: IS hands the embedded data string B to the base
 * _init, and O maps an object index to a new emitter.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_bike_smoke_01")]
	public class EeL_btl_bike_smoke_01 : rymFXScript
	{
		protected override void IS()
		{
			_init(B);
		}

		private static string B = "AQMAAjEAB2VmX3Ntb2tlX2EAeAAAAAAAAAB4AAAAAQAAAAAAAAAAAAAAAAAAAAAAQEEOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAAADNzEw+AAAAAGYrAADbD8k/AAAAAAAAAADgLgEAqC8AAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODUwAAAwdQAA";

		/// <summary>
		/// Index 0 gives the smoke particle emitter; any other index returns null, and o is not
		/// read.
		/// </summary>
		protected override rymFXObject O(int i, object[] o)
		{
			switch(i)
			{
case 0: return new EeL_btl_bike_smoke_01p0();
			}
			return null;
		}

		public override uint GetStamp() { return  2014071712u; }
		public override string GetName() { return "EeL_btl_bike_smoke_01"; }
	}
}
