/*
 * Registers an effect component whose setup comes from the packed EXPORT string and whose particle
 * objects are built by index.
 */
using System;
using UnityEngine;
using rhyme;
using Object = System.Object;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_item_get_01")]
	public class EeL_btl_item_get_01 : rymFXScript {
		const string EXPORT = "BQM0AAMyAAMzAAMAAzEAAjUAAjMAAjEAAjUAAjUAB2VmX3NvbmljX2EAB2VmX2ZsYXJlX2EAB2VmX2ljb25fZ2FyYWt1dGEAB2VmX2ZsYXNoX2IAB2VmX2ZsYXNoX2EAPAAAAAAAAAA8AAAAAgAAAAAAAAAAAMA/AAAAAAAAAEAOAAAA/////wAAAAAAAAEAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAMA/AAAAAOAuAwCoLwAAAAAAAKgvAQAAAAAAqC8CAAIAAACyLwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAIA/AAAAAKgvAwAAAAAAsi8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAPwAAAACoLwQAAAAAABZOAACwTwAAMHUAAA==";

		protected override void IS()
		{
			_init(EXPORT);
		}

		/// <summary>
		/// Maps indices 0 to 4 to their particle classes; only index 2 gets the dynamic arguments,
		/// and any other index yields null.
		/// </summary>
		protected override rymFXObject O(int i, object[] o /*動的引数*/)
		{
			switch (i) {
			case 0: return new EeL_btl_item_get_01p0();
			case 1: return new EeL_btl_item_get_01p1();
			case 2: return new EeL_btl_item_get_01p2(o);
			case 3: return new EeL_btl_item_get_01p3();
			case 4: return new EeL_btl_item_get_01p4();
			}
			return null;
		}

		public override uint GetStamp()
		{
			return 2014071712;
		}

		public override string GetName()
		{
			return "EeL_btl_item_get_01";
		}
	}
}
