/*
 * Registers a composite effect built from a packed package string and four parts. IS hands the
 * string to _init, and O builds the part object for each index the base asks for, giving parts 0
 * and 2 the object array it receives.
 */
using UnityEngine;

using rhyme;

/* rymScript */
namespace eel {
	// ゴコンの演出
	[AddComponentMenu("EeL/EeL_btl_damage_gokon_01")]
	public class EeL_btl_damage_gokon_01 : rymFXScript {

		//----------------------------------------
		// スクリプトパッケージ登録
		static string ms_rymfx_package = "BAMAAzIAAwADMgACNV8yAAI1YzIAgIEHZWZfZmxhcmVfYQAHZWZfdHJhaWxfYQCAgXgAAAAAAAAAeAAAAAIAAAAAAAAAAAAAAAAAAAAAAAAADgAAAP////8AAAAAAAABABAnBgAAAAAAAACAPwAAAAAAAAAAECcAAAAAAD8AAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAMA/AAAAAOAuAQCoLwAAAQAAALIvAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD8AAAAAqC8BAAAAAAAWTgAAECcAAAAAgD4AAAA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAMA/AAAAAOAuAQCoLwIAAQAAALIvAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD8AAAAAqC8DAAAAAAAWTgAAECcAAGFV1T4AAIA/AAAAAAAAAADIMgEALDMAAAAAAAABAAAAFk4AABAnAACwqio/AACAPwAAAAAAAAAAyDIBACwzAAABAAAAAQAAABZOAAAQJwAAAABgPwAAgD8AAAAAAAAAAMgyAQAsMwAAAgAAAAEAAAAWTgAAECcAAOPdfT8AAIA/AAAAAAAAAADIMgEALDMAAAMAAAABAAAAFk4AABZOAACwTwQAAAAAAAEAAAAAAAAAAACAPwAAAAAAAAAADAAGAHNlXzE4MAAAAQAAAAEAAAAAAAAAAACAPwAAAAAAAAAADAAGAHNlXzE4MAAAAgAAAAEAAAAAAAAAAACAPwAAAAAAAAAADAAGAHNlXzE4MAAAAwAAAAEAAAAAAAAAAACAPwAAAAAAAAAADAAGAHNlXzE4MAAAMHUAAA==";

		override protected void IS( ) {
			_init( ms_rymfx_package );
		}

		//----------------------------------------
		// 各パッケージのインスタンス取得 (inspector上の順序に注意)
		override protected rymFXObject O( int i, object[] o ) {
			// Indices 1 and 3 are built without child objects; any index outside 0 to 3 yields
			// null.
			switch( i ) {
			case 0: return new EeL_btl_damage_gokon_01p0( ( object[] )o );
			case 1: return new EeL_btl_damage_gokon_01p1( );
			case 2: return new EeL_btl_damage_gokon_01p2( ( object[] )o );
			case 3: return new EeL_btl_damage_gokon_01p3( );
			}
			return null;
		}

		// スクリプトネーム取得
		override public uint GetStamp( ) {
			// Returns a fixed stamp number, while GetName gives the script's name as a string.
			return 2014071712;
		}
		override public string GetName( ) {
			return "EeL_btl_damage_gokon_01";
		}
	}
}
