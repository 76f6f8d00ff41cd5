/*
 * Registers an effect: IS passes an embedded encoded string to the base _init, and O maps indices
 * 0 to 2 to the three particle emitter classes, returning null for any other index. GetStamp and
 * GetName return constants.
 */
using UnityEngine;

namespace eel
{
    [AddComponentMenu("EeL/EeL_btl_skill_defup_02")]
    public class EeL_btl_skill_defup_02 : rhyme.rymFXScript
    {
        private const string XmlBase64 = "AwMAAzQAAzUAAjMAAjMAAjMAB2VmX1BpZWNlQW5tQQAHZWZfc29uaWNfYQAHZWZfYmFsbF9hAB4AAAAeAAAAHgAAAAIAAAAAAACAAACAPwAAAIAAAKBADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAACAPwAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAQAAAAAAAACAPwAAAAACAAAAECcAAAAAAAAAAAA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAv+AuAQCoLwIAAAAAABZOAAAWTgAAFk4AALBPAAAwdQAA";

        protected override void IS()
        {
            base._init(XmlBase64);
        }
        
        /// <summary>
        /// The object[] argument is not used; the index alone chooses the emitter.
        /// </summary>
        protected override rhyme.rymFXObject O(int i, object[] o)
        {
            switch (i) {
				case 0: return new EeL_btl_skill_defup_02p0();
				case 1: return new EeL_btl_skill_defup_02p1();
				case 2: return new EeL_btl_skill_defup_02p2();
				default: return null;
            }
        }

        public override uint GetStamp()
        {
            return 2014071712;
        }

        public override string GetName()
        {
            return "EeL_btl_skill_defup_02";
        }
    }
}
