/*
 * Adds an effect script to the Add Component menu that passes an encoded setup string to
 * base._init. It builds emitters on request, index 0 giving the p0 class and index 1 the p1 class.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_crumble01_km07_a02")]


	public class EeL_btl_crumble01_km07_a02 : rymFXScript
	{


		public EeL_btl_crumble01_km07_a02() : base()
		{

		}


		private static string B = "AgMAAwACMQACMQAHZWZfcGllY2Vhbm1fYgAHZWZfcGllY2VfYQAeAAAAHgAAAB4AAAACAAAAAACAQAAAgD/NzCxAAAAAQA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8AAAAAAAAAABAnAQAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAIBAmpmZPwAAAD9mKwAAAAAAANsPyT8AAAAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAFk4AABAnAQAAAAAAsKoqPwAAAAAAAAAA+CoCAFwrAACamSlAMzMzQM3MDEBmKwAA2w/JPwAAAADCuLK+ECcAAAAAAAAAAIA/AAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";


		protected override void IS()
		{

			base._init(B);

		}


		protected override rymFXObject O(
			int i,
			object[] o)
		{

			switch(i)
			{
				case 0:
					return new EeL_btl_crumble01_km07_a02p0();

				case 1:
					return new EeL_btl_crumble01_km07_a02p1();

			}

			// Any other index yields no emitter.
			return null;
		}


		public override uint GetStamp()
		{

			// Fixed value, returned as-is.
			return 2014071712;
		}


		public override string GetName()
		{
			return "EeL_btl_crumble01_km07_a02";
		}

	}

}
