/*
 * Registers one effect with the rymFX base. IS passes a packed data string to the base _init, and
 * the base then asks O for particle objects by index. O maps indices 0 to 9 to the
 * EeL_btl_skill_atkup_01p classes and returns null for any other index. GetStamp and GetName
 * return fixed values.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    /// <summary>
    /// Lists the script under EeL in Unity's Add Component menu.
    /// </summary>
    [AddComponentMenu("EeL/EeL_btl_skill_atkup_01")]
    public class EeL_btl_skill_atkup_01 : rymFXScript
    {
        /// <summary>
        /// Packed effect description, passed unchanged to _init.
        /// </summary>
        private static string data = "CgMAAzEAAzMAAzIAAzQAAzQAAzQAAzIAAzIAAzQAAjQAAjMAAjMAAjMAAjMAAjMAAjQAAjMAAjMAAjMAB2VmX2FyZWFBAIAHZWZfc29uaWNfYQAHZWZfZmxhcmVfYQAHZWZfZmlyZV9hAAdlZl9zb25pY19iAAdlZl9mbGFyZV9iAIaDhC0AAAAeAAAALQAAAAMAAAAAAACAAAAAQAAAAAAAAIBADgAAAP////8AAAAAAAABABAnBAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAACAPwAAAAAQJwAAKo7jPbCqKj8AAAAAAAAAAOAuBQCoLwAAAAAAAKgvAQAAAAAAqC8CAAAAAACoLwMAAAAAAKgvBAAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAAAAzcxMvgAAAABmKwAA2w/JPwAAAAAAAAAA4C4BAKgvBQAAAAAAFk4AABAnAgCwqio/AACAPwAAAAACAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAP+AuAgCoLwYAAAAAAKgvBwAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAgL/gLgEAqC8IAAAAAAAWTgAAFk4AABAnAACwqio/AACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAzczMvgAAAADgLgEAqC8JAAAAAAAWTgAAFk4AALBPAAAwdQAA";
        protected override void  IS()
        {
 			base._init( data );
        }
		
		protected override rymFXObject O( int i, object[] o )
		{
			// The index passed here matches the number each particle class hands its base
			// constructor, as p0 and p1 show with 0 and 1.
			switch ( i )
			{
				case 0: return new EeL_btl_skill_atkup_01p0();
				case 1: return new EeL_btl_skill_atkup_01p1();
				case 2: return new EeL_btl_skill_atkup_01p2();
				case 3: return new EeL_btl_skill_atkup_01p3();
				case 4: return new EeL_btl_skill_atkup_01p4();
				case 5: return new EeL_btl_skill_atkup_01p5();
				case 6: return new EeL_btl_skill_atkup_01p6();
				case 7: return new EeL_btl_skill_atkup_01p7();
				case 8: return new EeL_btl_skill_atkup_01p8();
				case 9: return new EeL_btl_skill_atkup_01p9();
				default: break;
			}
			
			return null;
		}
		
        public override uint GetStamp()
        {
            // Fixed constant returned on every call.
            return 2014071712;
        }

		public override string GetName()
		{
			return "EeL_btl_skill_atkup_01";
		}
    }
}
