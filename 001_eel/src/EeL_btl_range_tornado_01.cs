/*
 * Registers an effect with four particle children. IS passes the encoded description B to the base
 * _init, and O builds the child object for index 0 to 3, returning null for any other index.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_range_tornado_01")]
	public class EeL_btl_range_tornado_01 : rymFXScript
	{
		private static string B = "BAM0AAMyAAMzAAMzAAI0AAIzAAIzAAIzAAdlZl9mbGFyZV9hAAdlZl9mbGFyZV9iAAdlZl9zb25pY19hAAdlZl93aW5kX2IAeAAAAAAAAAB4AAAAAgAAAAAAAAAAAAAAAAAAAAAAgEAPAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAADNzMw9AAAAABAnAAAAAAAAAAAAPgAAAAAAAAAA4C4DAKgvAAAAAAAAqC8BAAAAAACoLwIAAAAAABZOAAAQJwAABKsqPWFV1T4AAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODMxAAAwdQAA";

		protected override void IS()
		{
			base._init(EeL_btl_range_tornado_01.B);
		}

		protected override rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
			case 0:
				return new EeL_btl_range_tornado_01p0();
			case 1:
				return new EeL_btl_range_tornado_01p1();
			case 2:
				return new EeL_btl_range_tornado_01p2();
			case 3:
				return new EeL_btl_range_tornado_01p3();
			default:
				return null;
			}
		}

		/// <summary>
		/// GetStamp and GetName return fixed values; the name matches the class and the component
		/// menu entry.
		/// </summary>
		public override uint GetStamp()
		{
			return 2014071712u;
		}

		public override string GetName()
		{
			return "EeL_btl_range_tornado_01";
		}
	}
}
