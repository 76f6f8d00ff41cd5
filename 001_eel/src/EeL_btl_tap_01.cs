/*
 * A Unity component that hands an embedded base64 payload to the rhyme base class's _init and
 * supplies effect objects by index. O maps index 0 and 1 to the two EeL_btl_tap_01p classes, while
 * GetName and GetStamp report a fixed name and stamp.
 */
using UnityEngine;

namespace eel
{
	/// <summary>
	/// Lists the component in Unity's Add Component menu under the EeL path.
	/// </summary>
	[AddComponentMenu("EeL/EeL_btl_tap_01")]
	
	public class EeL_btl_tap_01 : rhyme.rymFXScript
	{
		// base64表現のRYMデータ
		private static string B=
			"AwQAAwADAAIxAAIxYzIAgQdlZl9oaXRfYQAHZWZfdGV4dF9tAIEUAAAACgAA"+
			"ABQAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIA"+
			"AAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAADMMAAAAAECcAAAAAAAAA"+
			"AIA/AAAAAAAAAAD4KgMAZisAAAAAAAAAAAAANo2nP9QrAAAEAAAAAAAAAAAA"+
			"AD8AAEA/AACAPwAAgEAAAIBAAACAPwAAgD8AAIA/AACAP83MTD/NzEw/AACA"+
			"PwAAgD8AAIA/AACAP94rAAADAAAAAAAAAAAAAD8AAIA/AACAPwAAgD8AAIA/"+
			"AAAAAAAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/4C4BAEQvAAAA"+
			"AAAAAAAAAAEBAAAAAIBDAACAQwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"+
			"gD8AAIA/Fk4AABAnAgAAAIA+AACAPwAAAAAAAAAA+CoCANQrAAADAAAAAAAA"+
			"AEymqj4AAIA/AACAQAAAgEAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/"+
			"3isAAAMAAAAAAAAATKaqPgAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8A"+
			"AIA/AACAPwAAgD8AAIA/AACAPwAAgD8QJwAAAAAAAAAAgD8AAAAAAAAAAPgq"+
			"AQBcKwAAAACgQQAAAAAAAAAA4C4BAKgvAAAAAAAAFk4AABAnAAAAAAAAAACA"+
			"PwAAAAAAAAAA+CoBAFwrAAAAAKBBAAAAAAAAAADgLgEAqC8BAAAAAAAWTgAA"+
			"Fk4AABZOAACwTwAAMHUAAA==";
		
		// RYMデータで初期化する
		protected override void IS() { base._init(B); }
		
		// i番目のRYMCmdクラスのインスタンスを返す
		protected override rhyme.rymFXObject O(int i, object[] o) {
			// Each call constructs a fresh instance, so repeated requests for one index never
			// share an object.
			switch(i) {
				case 0: return new EeL_btl_tap_01p0();
				case 1: return new EeL_btl_tap_01p1();
				// Any other index, negative ones included, yields null.
				default: return null;
			}
		}
		
		// スクリプトデータのバージョンリビジョン
		public override uint GetStamp() { return 2014071712; }
		/// <summary>
		/// Matches the class name and the menu entry text.
		/// </summary>
		public override string GetName() { return "EeL_btl_tap_01"; }
	}
}
