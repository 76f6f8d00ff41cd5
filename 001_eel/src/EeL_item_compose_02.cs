/*
 * Unity component that assembles an effect from five particle objects. IS hands the embedded
 * string B to _init, and O maps indices 0 to 4 to new instances of EeL_item_compose_02p0 through
 * 02p4, returning null for any other index. GetStamp and GetName return fixed identifiers.
 */
namespace eel
{
	using UnityEngine;
	using rhyme;

	[AddComponentMenu( "EeL/EeL_item_compose_02" )]
	public class EeL_item_compose_02 : rymFXScript
	{
		/// <summary>
		/// Encoded effect data, passed unchanged to _init in IS.
		/// </summary>
		private static string B="BQMAAzYAAzIAAwADMQACMwACNQACNQACNQACNQAHZWZfbGluZV9jAAdlZl9mbGFzaF9iX3JlZAAHZWZfbGluZV9kAAdlZl9mbGFyZV9jAAdlZl9zb25pY19hAMgAAACzAAAAyAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAADgAAAP////8AAAAAAAABABAnAQAAAAAAAACAPwAAAAAAAAAAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAPBBAABIwxAnAACamZk+zcxMPwAAAAAAAAAA4C4DAKgvAAAAAAAAqC8BAAAAAACoLwIAAAAAABZOAAAQJwAAzcyMPs3MTD8AAAAAAAAAAOAuAgCoLwMAAAAAAKgvBAAAAAAAFk4AABZOAAAWTgAAsE8AADB1AAA=";

		// 親からinit()が呼ばれるのでここで実装する
		protected override void IS()
		{
			_init(B);
		}

		// 親から呼ばれる。初期化対象のnewを記述
		protected override rymFXObject O(int i,object[] o)
		{
			switch(i)
			{
			case 0:
				return new EeL_item_compose_02p0();
			case 1:
				return new EeL_item_compose_02p1();
			case 2:
				return new EeL_item_compose_02p2();
			case 3:
				return new EeL_item_compose_02p3();
			case 4:
				return new EeL_item_compose_02p4();
			default: return null;
			}
		}

		public override uint GetStamp()
		{
			/*! @page plg 2014071712 arch:D,ef_digit:718622,plugin_version:1,param_version:20140717,access:A1-B1-C1-D1-E2-F2,define_argc:0,argc:0,name:EeL_item_compose_02,remarks:  */
			return 2014071712u;
		}
		public override string GetName()
		{
			return "EeL_item_compose_02";
		}
	}
}
