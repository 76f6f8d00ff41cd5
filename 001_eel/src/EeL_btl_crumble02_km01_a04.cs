/*
 * Declares a script component for the a04 effect. IS hands the encoded data string B to the base
 * _init. O maps particle indices 0 to 3 to the matching a04p0 to a04p3 particle classes. GetStamp
 * and GetName return fixed identifiers.
 */
using UnityEngine;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_crumble02_km01_a04")]
	public class EeL_btl_crumble02_km01_a04 : rhyme.rymFXScript
	{
		private static string B = "BAMAAzEAAzEAAwACMQACMQACMQACMQAHZWZfcGllY2VfYQAHZWZfc21va2VfYQCBgFgCAAAeAAAAHgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAwAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAIBAmpmZPwAAQEFmKwAAAAAAAAAAAAAAAAAAECcAAJqZGT7NzEw+AAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAECcAAJqZGT7NzEw+AAAAAAAAAAD4KgIAXCsAAAAAAAAAAAAAzcxMvmYrAAAAAAAA2w/JPwAAAADgLgEAqC8BAAAAAAAWTgAAECcAAM3MTD4AAAA/AAAAAAAAAAD4KgIAXCsAAAAAgL8AAIC/AADAP2YrAADbD8k/AAAAAAAAAADgLgIAqC8CAAAAAACoLwMAAAAAABZOAAAWTgAAsE8AADB1AAA=";

		protected override void IS()
		{
			base._init(B);
		}

		/// <summary>
		/// Any index outside 0 to 3 returns null, meaning no particle object is created for it.
		/// </summary>
		protected override rhyme.rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
			case 0:
				return new EeL_btl_crumble02_km01_a04p0();
			case 1:
				return new EeL_btl_crumble02_km01_a04p1();
			case 2:
				return new EeL_btl_crumble02_km01_a04p2();
			case 3:
				return new EeL_btl_crumble02_km01_a04p3();
			default:
				return null;
			}
		}

		public override uint GetStamp()
		{
			return 2014071712u;
		}

		public override string GetName()
		{
			return "EeL_btl_crumble02_km01_a04";
		}
	}
}
