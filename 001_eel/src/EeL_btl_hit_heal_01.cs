/*
 * Exposes an effect as a Unity component: IS hands the embedded data string to the base loader,
 * and O creates the part object for each index the base asks for.
 */
using UnityEngine;
using rhyme;

/// <summary>
/// EFFECT_TEST_HIT_HEAL_01
/// </summary>
namespace eel
{
    [AddComponentMenu("EeL/EeL_btl_hit_heal_01")]
    public class EeL_btl_hit_heal_01 : rymFXScript
    {
        #region Mana data
        /// <summary>
        /// Encoded effect data; only base._init reads it.
        /// </summary>
        static string B = "CAMAAzEAAzQAAzQAAzEAAzIAAzMAAzYAAjQAAjMAAjMAAjQAAjMAAjNfMgACMwACMwAHZWZfYXJlYUEAgAdlZl9zb25pY19hAAdlZl9mbGFyZV9hAAdlZl93YXRlcmRyb3BfYQAHZWZfbGluZV9kAAdlZl9mbGFyZV9jAIRaAAAAAAAAAFoAAAACAAAAAAAAAAAAgD8AAMC/AACAQA8AAAD/////AAAAAAAAAQAQJwYAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAJqZmT/NzEw+ECcAAHKICD4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAmpmZP+AuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAAAAAAAAcAu2PQAAAAAAAAAA+CoBAGYrAADbD8k/AAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAECcAAHKICD4AAIA/AAAAAAAAAADgLgIAqC8DAAAAAACoLwQAAAAAABZOAAAQJwAAcAu2PbCqKj8AAAAAAAAAAOAuAQCoLwUAAAAAABZOAAAQJwEAAAAAAAAAgD8AAAAAAgAAABAnAAByiAg+AACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAgL/gLgIAqC8GAAAAAACoLwcAAAAAABZOAAAWTgAAECcAAMGqKj4AAIA/AAAAAAAAAADIMgEALDMAAAAAAAABAAAAFk4AABZOAACwTwEAAAAAAAEAAAAAAAAAAACAPwAAAAAAAAAADAAGAHNlXzgzOQAAMHUAAA==";
        #endregion

        #region Function
        protected override void IS()
        {
            base._init(B);
        }

        /// <summary>
        /// Maps part indexes 0 to 7 to their particle classes, one new instance per call.
        /// </summary>
        protected override rymFXObject O(int i, object[] o)
        {
            switch (i)
            {
                case 0: return new EeL_btl_hit_heal_01p0();
                case 1: return new EeL_btl_hit_heal_01p1();   
                case 2: return new EeL_btl_hit_heal_01p2();   
                case 3: return new EeL_btl_hit_heal_01p3();   
                case 4: return new EeL_btl_hit_heal_01p4();   
                case 5: return new EeL_btl_hit_heal_01p5();   
                case 6: return new EeL_btl_hit_heal_01p6();   
                case 7: return new EeL_btl_hit_heal_01p7();   
            }
            // Any other index yields null.
            return null;
        }

        /// <summary>
        /// A fixed stamp value reported to the base class, paired with the component name below.
        /// </summary>
        public override uint GetStamp() { return 2014071712U; }
        public override string GetName() { return "EeL_btl_hit_heal_01"; }
        #endregion
    }
}
