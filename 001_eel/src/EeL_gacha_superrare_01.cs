/*
 * Exposes an effect script as a Unity component listed under the EeL menu path. IS passes the
 * embedded string B to base._init. O maps part indices 0 to 5 to new instances of the six
 * EeL_gacha_superrare_01p classes and returns null for any other index. GetStamp and GetName
 * return fixed values.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	// Script
	[AddComponentMenu("EeL/EeL_gacha_superrare_01")]
	public class EeL_gacha_superrare_01 : rymFXScript
	{
		private static string	B	= "BgMyAAMAAzEAAzMAAwADMgACMQACNWMyAIECMWMyAIOBB2VmX2FuYV9hAAdlZl9mbGFzaF9hAAdlZl9lbGVjX2EAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAB2VmX2xpbmVfYQC0AAAAAAAAALQAAAACAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwQAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAASOEaQJqZmT4AAAAAECcAAAAAAAAAAIA/AAAAAAAAAADgLgMAqC8AAAAAAACoLwEAAAAAAKgvAgAAAAAAFk4AABAnAAAAAAAAfqqqPQAAAAAAAAAA+CoBAGYrAADbD8m/AAAAAAAAAADgLgEAqC8DAAAAAAAWTgAAECcAAAAAAAAqjuM9AAAAAAAAAAD4KgEAZisAANsPyT8AAAAAAAAAAOAuAQCoLwQAAAAAABZOAAAQJwEAAAAAAAAAgD8AAAAAAgAAABAnAAAAAAAAAACAPgAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAAMDgLgEAqC8FAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";


		public EeL_gacha_superrare_01() 
		{
			
		}


		protected override void IS() 
		{

			base._init(B);

		}


		// アセットを構築する.
		protected override rymFXObject O(int i, object[] o)
		{
			switch (i)
			{
				case 0:		return new EeL_gacha_superrare_01p0();
				case 1:		return new EeL_gacha_superrare_01p1();
				case 2:		return new EeL_gacha_superrare_01p2();
				case 3:		return new EeL_gacha_superrare_01p3();
				case 4:		return new EeL_gacha_superrare_01p4();
				case 5:		return new EeL_gacha_superrare_01p5();
			}
			
			return null;
		} //End: O().



		public override uint GetStamp() 
		{

			// Returns the same constant on every call.
			return 2014071712;
		}
		

		public override string GetName() 
		{

			// This name matches the class name and the menu entry above.
			return "EeL_gacha_superrare_01";
		}
	}

}
