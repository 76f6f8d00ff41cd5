/*
 * Registers an effect script that hands an embedded string to _init and creates its three particle
 * emitters by index through O. GetStamp and GetName return fixed values.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    [AddComponentMenu("EeL/EeL_btl_shot_hana_01")]
    public class EeL_btl_shot_hana_01 : rymFXScript
    {
        private static string B = "AwMxAAMyAAMzAAIxAAIzAAIzAAdlZl9wZXRhbF9hAAdlZl9mbGFyZV9hAAdlZl9zb25pY19hAB4AAAAAAAAAHgAAAAIAAAAAAAAAAAAAAAAAAAAAAIA/CwAAAP////8AAAAAAAABABAnAwAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAAAA4C4CAKgvAAAAAAAAqC8BAAAAAAAWTgAAECcAAJ+qqj6wqio/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAAAAAOAuAQCoLwIAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODMyAAAwdQAA";

        protected override void IS()
        {
            _init(B);
        }

        /// <summary>
        /// Maps indices 0, 1 and 2 to the three particle classes and returns null for any other
        /// index. The object array is not read.
        /// </summary>
        protected override rymFXObject O(int i, object[] o)
        {
            switch (i)
            {
                case 0:
                    return new EeL_btl_shot_hana_01p0();
                case 1:
                    return new EeL_btl_shot_hana_01p1();
                case 2:
                    return new EeL_btl_shot_hana_01p2();
                default:
                    return null;
            }
        }

        public override uint GetStamp()
        {
            return 2014071712u;
        }

        public override string GetName()
        {
            return "EeL_btl_shot_hana_01";
        }
    }
}
