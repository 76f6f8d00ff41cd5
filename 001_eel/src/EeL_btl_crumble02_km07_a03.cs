/*
 * Effect script that passes its encoded data string to _init in IS. Through O, it maps particle
 * indices 0 to 5 onto the six EeL_btl_crumble02_km07_a03 particle classes and returns null for any
 * other index.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    [AddComponentMenu("EeL/EeL_btl_crumble02_km07_a03")]
    public class EeL_btl_crumble02_km07_a03 : rymFXScript
    {
        /// <summary>
        /// Encoded effect data handed unchanged to _init; nothing in this class parses it.
        /// </summary>
        const string BIN = "BgMxAAMAAzEAAwADMQADAAIxAAIxAAIxAAIxAAIxAAIxAAdlZl9zbW9rZV9hAAdlZl9waWVjZV9hAICBgIFYAgAAHgAAAB4AAAACAAAAAACAwAAAgD/NzCxAAAAAQA4AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAABAnAgAzMzM+zcxMPgAAAAAAAAAA+CoCAFwrAAAAAGDAzczMPQAAkEBmKwAA2w/JPwAAAADCuLI+ECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAZisAAAAAAADbD8k/AAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAECcCAAAAAAAviAg9AAAAAAAAAAD4KgIAXCsAAJqZKcDNzEw+zcwMQGYrAADbD8k/AAAAAMK4sr4QJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAgAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA4C4BAKgvAwAAAAAAFk4AABZOAAAQJwIAOUSEPgYRkT4AAAAAAAAAAPgqAgBcKwAAAAAgwM3MzD0AAJBAZisAANsPyT8AAAAAwrgyPhAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAGYrAAAAAAAA2w/JPwAAAADgLgEAqC8EAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAADgLgEAqC8FAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
        protected override void IS()
        {
            _init(BIN);
        }
        /// <summary>
        /// The index matches the number each particle class passes to its base constructor: a03p0
        /// uses 0 and a03p1 uses 1. The o argument is not read here.
        /// </summary>
        protected override rymFXObject O(int i, object[] o)
        {
            switch (i)
            {
                case 0:return new EeL_btl_crumble02_km07_a03p0();
                case 1:return new EeL_btl_crumble02_km07_a03p1();
                case 2:return new EeL_btl_crumble02_km07_a03p2();
                case 3:return new EeL_btl_crumble02_km07_a03p3();
                case 4:return new EeL_btl_crumble02_km07_a03p4();
                case 5:return new EeL_btl_crumble02_km07_a03p5();
            }
            return null;
        }
        public override uint GetStamp()
        {
            return 2014071712;
        }
        public override string GetName()
        {
            return "EeL_btl_crumble02_km07_a03";
        }
    }
}
