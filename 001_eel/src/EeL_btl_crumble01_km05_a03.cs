/*
 * Registers an effect script that initializes from the embedded data string B and creates its
 * single particle object on request.
 */
using rhyme;
using UnityEngine;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_crumble01_km05_a03")]
	public class EeL_btl_crumble01_km05_a03 : rymFXScript
	{
		protected override void IS()
		{
			base._init(EeL_btl_crumble01_km05_a03.B);
		}

		/// <summary>
		/// Only index 0 maps to a particle class; any other index yields null.
		/// </summary>
		protected override rymFXObject O(int i, object[] o)
		{
			if (i == 0)
			{
				return new EeL_btl_crumble01_km05_a03p0();
			}
			return null;
		}

		public override uint GetStamp()
		{
			return 2014071712U;
		}

		public override string GetName()
		{
			return "EeL_btl_crumble01_km05_a03";
		}

		private static string B = "AQMxAAIxAAdlZl9zbW9rZV9hAB4AAAAeAAAAHgAAAAIAAAAAAIBAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAQAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAIDAmpmZPwAAQEBmKwAAAAAAANsPyb8AAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwAAAAAAABZOAAAWTgAAsE8AADB1AAA=";
	}
}
