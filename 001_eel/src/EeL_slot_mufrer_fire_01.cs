/*
 * Sets up this effect's parts: IS passes the embedded encoded setup string m_ss to the base
 * initializer, and O maps a part index 0 to 3 to a new instance of the matching particle class.
 */
using UnityEngine;
using rymH = rhyme.rymHandle;
using rymF = rhyme.rymFXObjectBase;
using rymG = rhyme.rymFXGlobal;
using rymFX = rhyme.rymFXObject;
using rymO = rhyme.rymObject;
using rymS = rhyme.rymSingle;
using rymAssert = rhyme.rymUtil.rymAssert;

namespace eel
{
	[AddComponentMenu("EeL/EeL_slot_mufrer_fire_01")]
	public class EeL_slot_mufrer_fire_01 : rhyme.rymFXScript
	{			
		protected override void IS()
		{
			base._init(m_ss);
		}	
		
		protected override rymFX O(int i, object[] o)
		{
			switch(i)
			{
			case 0: return new EeL_slot_mufrer_fire_01p0();
			case 1: return new EeL_slot_mufrer_fire_01p1();
			case 2: return new EeL_slot_mufrer_fire_01p2();
			case 3: return new EeL_slot_mufrer_fire_01p3();
			}
			// Any other index yields null.
			return null;
		}
		
		public override uint GetStamp() { return STAMP; }
		
		public override string GetName() { return "EeL_slot_mufrer_fire_01"; }
		
		private const uint STAMP=2014071712;
		
		/// <summary>
		/// Passed unchanged to _init in IS.
		/// </summary>
		private static string m_ss="BAMxAAMyAAMxAAMyAAIzAAIzAAIzAAIzAAdlZl9maXJlX2EAB2VmX2ZsYXJlX2EAgIEeAAAACQAAAB4AAAADAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAMjDAABIQgAAAADgLgIAqC8AAAAAAACoLwEAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAClwwAASEIAAAAA4C4CAKgvAgAAAAAAqC8DAAAAAAAWTgAAFk4AALBPAAAwdQAA";
	}
}
