/*
 * Effect script component listed under EeL in the Unity component menu. IS passes the encoded data
 * string B to the base _init. O is a factory that creates one particle object per index from 0 to
 * 17 and returns null for any other index. GetStamp and GetName return fixed identifying values.
 */
using System.Runtime;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using UnityEngine;
using System.Security.Cryptography;
using rhyme;

namespace eel
{
	[AddComponentMenu("EeL/EeL_btl_skill_defup_01")]
	public class EeL_btl_skill_defup_01 : rymFXScript
	{
		public EeL_btl_skill_defup_01() {}

		/// <summary>
		/// Encoded effect data that is passed to the base _init exactly as stored, without being
		/// read in this class.
		/// </summary>
		static string B = "EgM1AAMAAzEAAzQAAzIAAwADMQADNAADMgADMwADMwADMgADAAMxAAM0AAMAAzQAAzUAAjYAAjEAAjEAAjEAAjUAAjEAAjEAAjEAAjMAAjMAAjMAAjMAAjEAAjEAAjEAAjMAAjMAAjMAB2VmX2JhcnJpZXJfYQAHZWZfb21hbW9yaV9hAAdlZl9vbWFtb3JpX2IAB2VmX29tYW1vcmlfYwAHZWZfcmluZ19hAIGCgwdlZl9mbGFyZV9hAIAHZWZfYmFsbF9hAAdlZl9zb25pY19hAIGCgwdlZl9QaWVjZUFubUEAi4pGAAAAHQAAACgAAAADAAAAAAAAAAAAgD8AAAAAAAAAQA4AAAD/////AAAAAAAAAQAQJwQAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAgD8AAAAAECcBAKht2z5HkiQ/AAAAAAAAAAD4KgEA3isAAAQAAAAAAAAAw/UoPx+FKz8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAAAAAACAPwAAgD8AAIA/AAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAGYrAADbD8k/AAAAAAAAAADgLgUAqC8AAAAAAACoLwEAAAAAAKgvAgAAAAAAqC8DAAAAAACoLwQAAAAAABZOAAAWTgAAECcBAAAAAACobds+AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAwD8AAAAAZisAANsPyT8AAAAAAAAAAOAuAwCoLwUAAAAAAKgvBgAAAAAAqC8HAAAAAAAWTgAAFk4AABAnBAAAAAAALEkSPwAAAAACAAAAECcAAAAAAD8AAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAP+AuAQCoLwgAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAIC/4C4BAKgvCQAAAAAAFk4AABAnAAAAACA/AABAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAgL/gLgEAqC8KAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAP+AuAQCoLwsAAAAAABZOAAAWTgAAECcDACxJEj8AAIA/AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBmKwAA2w/JPwAAAAAAAAAA4C4DAKgvDAAAAAAAqC8NAAAAAACoLw4AAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAgCoLw8AAAAAAKgvEAAAAAAAFk4AABAnAQAAAAAAAACAPwAAAAACAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAv+AuAQCoLxEAAAAAABZOAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";

		/// <summary>
		/// IS only forwards B, so setting up this effect depends entirely on how the base _init
		/// reads that string.
		/// </summary>
		protected override void IS()
		{
			base._init( B );
		}

		/// <summary>
		/// Each index from 0 to 17 gets a new instance of the p class with the same number. Any
		/// other index falls out of the switch and returns null.
		/// </summary>
		protected override rymFXObject O( int i, object[] o )
		{
			switch( i )
			{
			case 0:
				return new EeL_btl_skill_defup_01p0();
			case 1:
				return new EeL_btl_skill_defup_01p1();
			case 2:
				return new EeL_btl_skill_defup_01p2();
			case 3:
				return new EeL_btl_skill_defup_01p3();
			case 4:
				return new EeL_btl_skill_defup_01p4();
			case 5:
				return new EeL_btl_skill_defup_01p5();
			case 6:
				return new EeL_btl_skill_defup_01p6();
			case 7:
				return new EeL_btl_skill_defup_01p7();
			case 8:
				return new EeL_btl_skill_defup_01p8();
			case 9:
				return new EeL_btl_skill_defup_01p9();
			case 10:
				return new EeL_btl_skill_defup_01p10();
			case 11:
				return new EeL_btl_skill_defup_01p11();
			case 12:
				return new EeL_btl_skill_defup_01p12();
			case 13:
				return new EeL_btl_skill_defup_01p13();
			case 14:
				return new EeL_btl_skill_defup_01p14();
			case 15:
				return new EeL_btl_skill_defup_01p15();
			case 16:
				return new EeL_btl_skill_defup_01p16();
			case 17:
				return new EeL_btl_skill_defup_01p17();
			default:
				break;
			}
			return null;
		}

		/// <summary>
		/// Returns a fixed constant stamp for this effect.
		/// </summary>
		public override uint GetStamp()
		{
			return 2014071712u;
		}

		/// <summary>
		/// Returns the effect name, which matches the last part of the AddComponentMenu path.
		/// </summary>
		public override string GetName()
		{
			return "EeL_btl_skill_defup_01";
		}
	}
}
