/*
 * Sets up an effect from an embedded encoded data string and creates its particle parts by index.
 * IS passes the string to the base _init. O maps indices 0 to 4 to the five hana_01 part classes
 * and returns null for any other index. GetStamp and GetName return fixed identifiers.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_damage_hana_01")]
	public class EeL_btl_damage_hana_01 : rymFXScript
	{
		/// <summary>
		/// Stored only to be passed as-is to _init in IS.
		/// </summary>
		private static string s_fx_data = "BgMABQADMQADNAADMgADNgACMwACMwACMQACMwACMwACMwAHZWZfZmxhc2hfYQAHZWZfdHJhaWxfYQAHZWZfcGV0YWxfYQAHZWZfc29uaWNfYQAHZWZfZmxhcmVfYQAHZWZfZmxhc2hfYgAeAAAAAAAAAB4AAAACAAAAAAAAAAAAAAAAAAAAAAAAQAsAAAD/////AAAAAAAAAQAQJwQAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAAAAAOAuAQCoLwAAAgAAALIvAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAgD8AAAAADDAAAAEAAAAAAgIDAQEAAAMAAAAAAABAAACgQc3MTD0AAIA/AACAPwAAgD8AAIA+zczMPQAAgD924EA/AACAPwAAgD8AAIA/AAAAAAAAAAAAAIA/AACAPwAAAAAAAAAAAACAPwAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAIA/AAAAAAAAAACyLwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAIA/AAAAAKgvAQAAAAAAFk4AABAnAACfqqo+sKoqPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAAADgLgMAqC8CAAAAAACoLwMAAAAAAKgvBAAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAQJwAAsKoqPwAAgD8AAAAAAAAAAMgyAQAsMwAAAQAAAAEAAAAWTgAAFk4AALBPAgAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODMzAAABAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfNTE1AAAwdQAA";
		protected override void IS()
		{
			base._init(EeL_btl_damage_hana_01.s_fx_data);
		}
		protected override rymFXObject O(int i, object[] o)
		{
			if (i == 0)
			{
				// Only part 0 receives the object array, which its constructor passes to the base
				// as child samples.
				return new EeL_btl_damage_hana_01p0(o);
			}
			if (i == 1)
			{
				return new EeL_btl_damage_hana_01p1();
			}
			if (i == 2)
			{
				return new EeL_btl_damage_hana_01p2();
			}
			if (i == 3)
			{
				return new EeL_btl_damage_hana_01p3();
			}
			// Any index other than 0 to 4 gives null.
			if (i != 4)
			{
				return null;
			}
			return new EeL_btl_damage_hana_01p4();
		}
		public override uint GetStamp()
		{
			return 2014071712u;
		}
		public override string GetName()
		{
			return "EeL_btl_damage_hana_01";
		}
	}
}
