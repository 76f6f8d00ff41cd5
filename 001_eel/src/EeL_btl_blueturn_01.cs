/*
 * Defines a four-part effect script on the rymFXScript base: IS passes the embedded s_data string
 * to base._init, and O returns a new EeL_btl_blueturn_01p0, p1, p2 or p3 object for index 0 to 3.
 * GetStamp and GetName return fixed values.
 */
namespace eel
{
    using rhyme;
    using UnityEngine;
    [AddComponentMenu("EeL/EeL_btl_blueturn_01")]
    public class EeL_btl_blueturn_01 : rymFXScript
    {
        /// <summary>
        /// s_data is read only by IS, which hands it to base._init.
        /// </summary>
        private static string s_data = "BQQAAwADAAMxAAMxAAIxAAI1YzIAAjFjMgCBAjNjMgAAB2VmX2ZsYXJlX2QAB2VmX2RyYWdvbl9hAIIHZWZfZmlyZV9hADwAAAA8AAAAPAAAAAIAAAAAAAAAAAAAAAAAAAAAAAAADgAAAP////8AAAAAAAABABAnAwAAAAAAAACAPwAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEA3isAAAQAAAAAAAAAzcxMPs3MTD8AAIA/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD8AAAAAAAAAAAAAAAAAAAA/AAAAAAAAAAAAAAAAAAAAAOAuAQBELwAAAAAAAAAAAAABAQAAAIBVRAAA8EMAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAIA/AACAPxZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAACWwwAASEMAAAAA4C4BAKgvAAAAAAAAFk4AABAnAgAAAAAAAACAPwAAAAAAAAAA+CoBAMArAAADAAAAAAAAAM3MTD4AAIA/AAAWxAAAyEMAAAAAAABIwwAASEMAAAAAAABIwwAASEMAAAAAECcAAAAAAAAAAIA/AAAAAAAAAADgLgIAqC8BAAAAAACoLwIAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAADIQgAA8MIAAAAA4C4BAKgvAwAAAAAAFk4AABZOAAAWTgAAsE8AADB1AAA=";
        protected override void IS()
        {
            base._init(s_data);
        }

        /// <summary>
        /// O is the factory by part index; any index outside 0 to 3 gives null, and args is not
        /// read.
        /// </summary>
        protected override rymFXObject O(int index, object[] args)
        {
            switch (index)
            {
                case 0:
                    return new EeL_btl_blueturn_01p0();

                case 1:
                    return new EeL_btl_blueturn_01p1();

                case 2:
                    return new EeL_btl_blueturn_01p2();

                case 3:
                    return new EeL_btl_blueturn_01p3();
            }
            return null;
        }

        public override uint GetStamp()
        {
            return 2014071712u;
        }

        /// <summary>
        /// The returned name matches the class name.
        /// </summary>
        public override string GetName()
        {
            return "EeL_btl_blueturn_01";
        }
    }
}
