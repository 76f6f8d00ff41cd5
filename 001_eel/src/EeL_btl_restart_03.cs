/*
 * Binds an effect prefab to its packed parameter string and to the particle classes it builds. IS
 * hands the string to _init, and O turns an entry id into a new particle object. GetStamp and
 * GetName return fixed values that identify the script.
 */
using UnityEngine;
using rhyme;

namespace eel
{
	// xxxOmnisが子供を手動で読ませなきゃいかんもんだから，
	// スクリプトの一元化としてこいつを作りました．
	[AddComponentMenu("EeL/EeL_btl_restart_03")]
	public class EeL_btl_restart_03 : rymFXScript
	{
		// prtcl.plg.dat
		private static string PARAM = "CAMAAzEAAzIAAzIAAwADMQADMgADMgACMWMyAAI1YzIAAjVfMgCBgIGCgQdlZl9mdWt1dHN1X2EAgAdlZl9maXJlX2EAgAdlZl9mdWt1dHN1X2IAhIKElgAAAAoAAAATAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAwDAKwAAAwAAAAAAAAAAAIA+AACAPwAASMMAAEjCAAAAAAAASMMAAAAAAAAAAAAASMMAAAAAAAAAANQrAAADAAAAAAAAAAAAgD4AAIA/AACAQAAAgEAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/3isAAAQAAAAAAAAAzcxMPs3MTD8AAIA/AACAPwAAgD8AAIA/AAAAAAAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAN4rAAAEAAAAAAAAAM3MTD7NzEw/AACAPwAAgD8AAAAAAAAAAAAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAAAAAAAAAAAAgD/gLgIAqC8AAAAAAACoLwEAAAAAABZOAAAQJwAAzcxMPgAAgD8AAAAAAAAAAOAuAQCoLwIAAAAAABZOAAAQJwAAAAAAP5qZGT8AAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAWTgAAECcDAM3MTD4AAIA/AAAAAAAAAAD4KgMAwCsAAAMAAAAAAAAATKaqPgAAgD8AAEhDAABIwgAAAAAAAEhDAAAAAAAAAAAAAEhDAAAAAAAAAADUKwAAAwAAAAAAAABMpqo+AACAPwAAgEAAAIBAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAP94rAAAEAAAAAAAAAAAAgD4AAEA/AACAPwAAgD8AAIA/AACAPwAAAAAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQDeKwAABAAAAAAAAADNzEw+zcxMPwAAgD8AAIA/AAAAAAAAAAAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AAAAAAAAAAAAAIA/4C4CAKgvBAAAAAAAqC8FAAAAAAAWTgAAECcAAAAAgD4AAIA/AAAAAAAAAADgLgEAqC8GAAAAAAAWTgAAECcAAAAAwD4AAAA/AAAAAAAAAADgLgEAqC8HAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";


		protected override void IS()
		{
			// The parameter string is passed to _init exactly as stored.
			_init(PARAM);
		}


		// 関数を派生クラス化し，エントリから取り出したIDに対応した生成をさせる
		// 必ず派生クラスを作り，かかなきゃいけない．コピペ可　
		// ※で囲まれた数字を書き換える．
		protected override rymFXObject O(int i, object[] o)
		{
			// Ids 0 through 7 each create a fresh object of the particle class with the matching
			// number. Any other id returns null, so an entry with an unlisted id gets no object
			// from this method.
			switch (i) {

			
				// スクリプトオーサと確認したナンバリング順に記入してください．
				case 0: return new EeL_btl_restart_03p0();
				case 1: return new EeL_btl_restart_03p1();
				case 2: return new EeL_btl_restart_03p2();
				case 3: return new EeL_btl_restart_03p3();
				case 4: return new EeL_btl_restart_03p4();
				case 5: return new EeL_btl_restart_03p5();
				case 6: return new EeL_btl_restart_03p6(); 
				case 7: return new EeL_btl_restart_03p7(); 
				
				// end.
				default: return null;
			}
		}


		// 出力したcsファイルのうち，スタンプの値が最大のものを書く
		// ※この記述は削除禁止
		// ※末尾にUが付いたもの！
		public override uint GetStamp()
		{
			// A fixed stamp, written as an unsigned literal so it fits the uint return type.
			return 2014071712u;
			// 2014 0717 12
		}


		// このスクリプトで配置しているプレハブの名前
		// ※この記述は削除禁止
		public override string GetName()
		{
			// Returns the prefab name as a literal that matches the class name and the component
			// menu path.
			return "EeL_btl_restart_03";
		}

	}
}
