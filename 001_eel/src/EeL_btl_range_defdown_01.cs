/*
 * Sets up an effect component by handing the packed DATA string to the base rymFXScript through
 * _init, and builds one part object per index through O. GetStamp and GetName return fixed values
 * for this effect. All four methods are overrides, so the base class chooses when they run. O maps
 * indices 0 to 10 to the classes EeL_btl_range_defdown_01p0 through EeL_btl_range_defdown_01p10
 * and returns null for any other index.
 */
using UnityEngine;

namespace eel
{
	//--------------------------------------------------------------------
	// EeL_btl_range_defdown_01
	//--------------------------------------------------------------------
	[AddComponentMenu("EeL/EeL_btl_range_defdown_01")]
	public class EeL_btl_range_defdown_01 : rhyme.rymFXScript
	{
		/// <summary>
		/// DATA is passed unchanged to base._init in IS, and the base class reads its contents.
		/// </summary>
		private static string DATA = "CwFsaW5lMQABbGluZTIAAWxpbmUzAAFsaW5lNAABZmxhcmUxAAFmYWNlMQABZmFjZTIAAWZhY2UzAAFmYWNlNAADAAMAAjMAAjMAAjMAAjMAAjMAAjMAAjMAAjMAAjMAAjMAAjMAB2VmX2FubXRodW5kZXJfYQCAgIAHZWZfZmxhcmVfYQAHZWZfcHlyYW1pZF9hAIWFhQdlZl9weXJhbWlkX2IAB2VmX1BpZWNlQW5tQQB4AAAAAAAAAHgAAAACAAAAAAAAAAAAAAAAAAAAAAAAAA8AAAD/////AAAAAAAAAQAQJwUAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAAM3MzD0AAAAAyisAAAQAAAAAAAAAmpmZPs3MzD4AAIA/AAAAAAAAAAAAAAAAAAAAAPNmXz8AAAAAAAAAAJIKhj8AAAAAAAAAAJIKhj8AAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgIAXCsAAAAAAACamVlAAAAAAN4rAAADAAAAAAAAADMzcz8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD+aQIE+PkECPgAAgD8AAAAAAAAAAAAAAAAAAIA/4C4JAKgvAAAAAAAAqC8BAAAAAACoLwIAAAAAAKgvAwAAAAAAqC8EAAAAAACoLwUAAAAAAKgvBgAAAAAAqC8HAAAAAACoLwgAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAPgqAgBmKwAA2w/JP9sPST8AAAAA3isAAAQAAAAAAAAAzcxMPjMzcz8AAIA/AAAAAAAAAAAAAAAAAACAPwAAgD8AAIA/AACAPwAAgD8AAIA/mkCBPj5BAj4AAIA/AAAAAAAAAAAAAAAAAACAP+AuAQCoLwkAAAAAABZOAAAQJwAAZmbmPs3MDD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAD8AAAAA4C4BAKgvCgAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAQJwAAAAAAPwAAgD8AAAAAAAAAAMgyAQAsMwAAAQAAAAEAAAAWTgAAFk4AALBPAgAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODA4AAABAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfNTYwAAAwdQAA";

		protected override void		IS()
		{
			base._init(DATA);
		}

		//--------------------------------------------------------------------
		public override uint GetStamp()
		{
			// A fixed stamp value; it never changes at run time.
			return 2014071712;
		}

		//--------------------------------------------------------------------
		public override string GetName()
		{
			// The returned name matches the class name and the AddComponentMenu entry.
			return "EeL_btl_range_defdown_01";
		}

		/// <summary>
		/// The o argument is not read; only the index selects the part class, and each call builds
		/// a new instance.
		/// </summary>
		protected override rhyme.rymFXObject	O(int i, object[] o)
		{
			switch(i) {
			case 0: return new EeL_btl_range_defdown_01p0();
			case 1: return new EeL_btl_range_defdown_01p1();
			case 2: return new EeL_btl_range_defdown_01p2();
			case 3: return new EeL_btl_range_defdown_01p3();
			case 4: return new EeL_btl_range_defdown_01p4();
			case 5: return new EeL_btl_range_defdown_01p5();
			case 6: return new EeL_btl_range_defdown_01p6();
			case 7: return new EeL_btl_range_defdown_01p7();
			case 8: return new EeL_btl_range_defdown_01p8();
			case 9: return new EeL_btl_range_defdown_01p9();
			case 10: return new EeL_btl_range_defdown_01p10();
			default: break;
			}
			return null;
		}
	}
}
