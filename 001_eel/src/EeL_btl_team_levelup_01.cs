/*
 * Unity component, listed under EeL in the Add Component menu, that sets up an effect from data
 * packed into the string B. IS hands B to the base _init. O is the factory that turns an object
 * type number from 0 to 10 into the matching part object and returns null for any other number.
 * GetStamp and GetName report fixed identifying values for the effect.
 */
#region Header
using System;
using UnityEngine;

using rhyme;
#endregion // Header



namespace eel
{
/*
 * EeL_btl_team_levelup_01
 * 
 * チーム戦レベルアップ
 */
/*!	@class	EeL_btl_team_levelup_01
 */
[AddComponentMenu("EeL/EeL_btl_team_levelup_01")]
public class EeL_btl_team_levelup_01 : rymFXScript
{
	// Constructor
	public EeL_btl_team_levelup_01() { }
	
	// Composite Binary Init
	protected override void IS()
	{
		// B is a static readonly field, so it is already initialized by the time this passes it to
		// the base initializer.
		_init( B );
	}


/////////////////////////////////////////////////////////
//                                                      //
//    T H I S   B L O C K   M A Y   B E   E R A S E D   //
//              b y   s c r i p t   t o o l             //
//                                                      //
// = Block Start ========================================

	override protected rymFXObject O( int object_type, object[] object_args )
	{
		// Each call creates a new instance, so repeated calls with the same type never share an
		// object.
		switch( object_type ){
		// Case numbers match the suffix of each part class name, so type n builds part pn.
		case 0: return new EeL_btl_team_levelup_01p0();		// EeL_btl_team_levelup_01p0
		case 1: return new EeL_btl_team_levelup_01p1();		// EeL_btl_team_levelup_01p1
		case 2: return new EeL_btl_team_levelup_01p2();		// EeL_btl_team_levelup_01p2
		case 3: return new EeL_btl_team_levelup_01p3();		// EeL_btl_team_levelup_01p3
		case 4: return new EeL_btl_team_levelup_01p4();		// EeL_btl_team_levelup_01p4
		case 5: return new EeL_btl_team_levelup_01p5();		// EeL_btl_team_levelup_01p5
		case 6: return new EeL_btl_team_levelup_01p6();		// EeL_btl_team_levelup_01p6
		case 7: return new EeL_btl_team_levelup_01p7();		// EeL_btl_team_levelup_01p7
		case 8: return new EeL_btl_team_levelup_01p8();		// EeL_btl_team_levelup_01p8
		case 9: return new EeL_btl_team_levelup_01p9();		// EeL_btl_team_levelup_01p9
		// Type 10 is the highest number handled.
		case 10: return new EeL_btl_team_levelup_01p10();		// EeL_btl_team_levelup_01p10
		}
		// Any other type number, including negatives and values above 10, yields null.
		return null;
	}

	// Stamp
	public override uint GetStamp(){ return 2014071712u; }

	// Name
	public override string GetName(){ return "EeL_btl_team_levelup_01"; }

// = Block End ==========================================
//                                                      //
/////////////////////////////////////////////////////////

	// difinition of effect objects is in other files
	
	
	// Composite Binary String
	private static readonly string B = ""
	+"DAQAAwADMQADMgADMgADAAMAAwADAAMAAwADAAIxXzIAAjVjMgACM18yAAI1AAI1AAIxAAIxAAIxAAIx"
	+"AAI1AAI1AAIxXzQAB2VmX3B5cmFtaWRfYgAHZWZfZmxhcmVfZAAHZWZfZmlyZV9hAAdlZl9hbm10aHVu"
	+"ZGVyX2EAgwdlZl90ZXh0X2wAhYUHZWZfdGV4dF9oAAdlZl90ZXh0X2sAiYWWAAAAAAAAAJYAAAAAAAAA"
	+"AAAAAAAAAAAAAAAAAAAAAA8AAAD/////AAAAAAAAAQAQJwEAAAAAAAAAgD8AAAAAAAAAABAnCwAAAAAA"
	+"AACAPwAAAAAAAAAA+CoBANQrAAADAAAAAAAAAGZmZj8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/"
	+"AACAPwAAAAAAAIA/ECcBAAAAAAAAAIA/AAAAAAAAAAD4KgEA1CsAAAQAAAAAAAAAmpkZPgAAgD4AAIA/"
	+"AACAPwAAgEAAAIA/AACAPwAAgEAAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/ECcBAAAAAAAAAIA/"
	+"AAAAAAAAAAD4KgEAwCsAAAMAAAAAAAAAzcxMPgAAgD8AAJZEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"
	+"AAAAAAAAAADgLgEARC8AAAAAAAAAAAAAAQEAAAAAgEQAADBDAAAAAAAAAAAAAAAAAAAAAAAAAD+PwnU+"
	+"zczMPbgeBT8QJwAAAAAAAM3MTD4AAAAAAAAAAPgqAQBcKwAAAAAAxAAAAAAAAAAA4C4BAKgvAAAAAAAA"
	+"Fk4AABZOAAAWTgAAECcAAAAAAADNzEw+AAAAAAAAAAD4KgEAwCsAAAIAAAAAAAAAAACAPwAAL0QAAAAA"
	+"AAAAAAAAAMQAAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAQJwAAmpmZPgAAgD8AAAAAAAAAAPgqAQBcKwAA"
	+"AAAAAAAAsEIAAAAA4C4BAKgvAgAAAAAAFk4AABAnAACamZk+AACAPwAAAAAAAAAA+CoBAFwrAAAAAAAA"
	+"AACwwgAAAADgLgEAqC8DAAAAAAAWTgAAECcAALWIiD0AAIA/AAAAAAAAAAD4KgEAXCsAAAAADMMAACDB"
	+"AAAAAOAuAQCoLwQAAAAAABZOAAAQJwAAcogIPgAAgD8AAAAAAAAAAPgqAQBcKwAAAABwQgAAIMEAAAAA"
	+"4C4BAKgvBQAAAAAAFk4AABAnAADNzEw+AACAPwAAAAAAAAAA+CoBAFwrAAAAAD5DAAAgwQAAAADgLgEA"
	+"qC8GAAAAAAAWTgAAECcAAM3MTD4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAkUMAACDBAAAAAOAuAQCoLwcA"
	+"AAAAABZOAAAQJwAAzczMPgAAAD8AAAAAAAAAAPgqAQBcKwAAAADwQQAAIMEAAAAA4C4BAKgvCAAAAAAA"
	+"Fk4AABAnAACUiIg+zczMPgAAAAAAAAAA+CoBAFwrAAAAAPBBAAAgwQAAAADgLgEAqC8JAAAAAAAWTgAA"
	+"ECcAAJSIiD4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAAkMAAHBCAAAAAOAuAQCoLwoAAAAAABZOAAAWTgAA"
	+"Fk4AALBPAAAwdQAA";
}
}
