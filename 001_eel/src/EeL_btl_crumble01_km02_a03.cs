/*
 * Registers an effect component under the EeL menu. IS hands the CODE string unchanged to
 * base._init, and O is the factory that base code calls to build parts by index. GetStamp and
 * GetName return fixed identifying values.
 */
using UnityEngine;
using rhyme;
namespace eel
{
	// 石片
	[AddComponentMenu("EeL/EeL_btl_crumble01_km02_a03")]
	public class EeL_btl_crumble01_km02_a03 : rymFXScript
	{

		const string CODE = "BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQCAB2VmX3BpZWNlYW5tX2IAHgAAAB4AAAAeAAAAAgAAAAAAgMAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgMCamZk/AAAAAGYrAAAAAAAA2w/JvwAAAAAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAkEAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgIAXCsAAAAAAAAAAAAAzcxMvmYrAAAAAAAA2w/JPwAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAFk4AABAnAgAAAAAAAACAPwAAAAAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwIAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAWTgAAFk4AALBPAAAwdQAA";


		// 初期化
		protected override void IS()
		{
			base._init( CODE );
		}
	
		// オブジェクトの作成
		protected override rymFXObject O(int i, params object[] o)
		{
	    	switch (i)
	    	{
			// Indices 0 to 3 map one-to-one to the four a03 part classes.
			case 0:
			    return new EeL_btl_crumble01_km02_a03p0();
			case 1:
			    return new EeL_btl_crumble01_km02_a03p1();
			case 2:
			    return new EeL_btl_crumble01_km02_a03p2();
			case 3:
			    return new EeL_btl_crumble01_km02_a03p3();
			// Any other index produces no part.
			default:
			    return null;
	    }
	}

		// スタンプの取得
		public override uint GetStamp()
		{
	    	return 2014071712u;
		}

		// 名称取得
		public override string GetName()
		{
			return "EeL_btl_crumble01_km02_a03";
		}
	}
}
