/*
 * Registers an effect script that initializes itself from the embedded string B and creates its
 * seven particle parts on request, by index.
 */
using UnityEngine;
using rhyme;
namespace eel
{
    /// <summary>
    /// AddComponentMenu lists the script under EeL in Unity's Add Component menu.
    /// </summary>
    [AddComponentMenu("EeL/EeL_item_evolve_02")]
    public class EeL_item_evolve_02 : rymFXScript
    {
        /// <summary>
        /// B is passed unchanged to the base _init in IS.
        /// </summary>
        static string B =   "BwM3AAMAAzYAAzIAAzEAAwADMQACMQACMwACNQACNQACMQACNQACNQAHZWZfc21va2VfYQAHZWZfbGluZV9jAAdlZl9mbGFyZV9hAAdlZl9saW5lX2QAB2VmX3BhcnRzX2EAB2VmX2ZsYXJlX2MAB2VmX3NvbmljX2EAyAAAALMAAADIAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAAQJwIAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAA8EEAAEjDECcAAJqZmT7NzEw/AAAAAAAAAADgLgUAqC8AAAAAAACoLwEAAAAAAKgvAgAAAAAAqC8DAAAAAACoLwQAAAAAABZOAAAQJwAAzcyMPs3MTD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAA8EEAAAAA4C4CAKgvBQAAAAAAqC8GAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
        protected override void IS()
        {
            base._init( B );
        }

        /* ---------------------------------- */
        protected override rymFXObject O( int i , object[] o )
        {
            // Each index from 0 to 6 selects the matching part class, p0 to p6.
            switch( i ){
            case 0:
                return new EeL_item_evolve_02p0();

            case 1:
                return new EeL_item_evolve_02p1();

            case 2:
                return new EeL_item_evolve_02p2();

            case 3:
                return new EeL_item_evolve_02p3();

            case 4:
                return new EeL_item_evolve_02p4();

            case 5:
                return new EeL_item_evolve_02p5();

            case 6:
                return new EeL_item_evolve_02p6();

            }

            // Any other index gives null.
            return null;
        }

        /* ---------------------------------- */
        public override uint GetStamp() { return 2014071712; }
        public override string GetName() { return "EeL_item_evolve_02"; }
    }
}
