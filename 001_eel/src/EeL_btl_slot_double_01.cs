/*
 * Effect script that initialises from the serialized string B and builds its particle emitters by
 * index: 0 gives EeL_btl_slot_double_01p0, 1 gives EeL_btl_slot_double_01p1, and any other index
 * gives null.
 */
namespace eel {
    using rhyme;
    using UnityEngine;

    [AddComponentMenu("EeL/EeL_btl_slot_double_01")]
    public class EeL_btl_slot_double_01 : rymFXScript
    {
        protected override void IS()
        {
            _init(B);
        }

        protected override rymFXObject O(int i, object[] o)
        {
            switch (i)
            {
                case 0: return new EeL_btl_slot_double_01p0();
                case 1: return new EeL_btl_slot_double_01p1();
            }
            return null;
        }

        public override uint GetStamp()
        {
            return 2014071712;
        }

        public override string GetName()
        {
            return "EeL_btl_slot_double_01";
        }

        /// <summary>
        /// Serialized effect data handed to _init when IS runs; nothing else reads it here.
        /// </summary>
        private static string B = "AgMxAAMAAjFjMgACM18yAAdlZl9zbG90X3VpMwAHZWZfZmxhcmVfYQC0AAAAAAAAAAoAAAACAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAACDBECcAAHYcxz4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAqEEAALjBAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAn6qqPgAAgD8AAAAAAAAAAPgqAQBcKwAAAACoQQAAuMEAAAAA4C4BAKgvAQAAAAAAFk4AABAnAACfqqo+AACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAWTgAAsE8BAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MTcAADB1AAA=";
    }
}
