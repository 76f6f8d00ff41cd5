/*
 * Registers an effect script, listed in Unity's Add Component menu. IS hands the serialized string
 * B to _init, and O builds the particle part objects on request by index.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    //------------------------------------------------------------
    //  attribute
    //  name = EeL_btl_crumble02_km02_a04
    //------------------------------------------------------------
    [AddComponentMenu("EeL/EeL_btl_crumble02_km02_a04")]
    public class EeL_btl_crumble02_km02_a04 : rymFXScript
    {
        /// <summary>
        /// Passed unchanged to _init as one serialized string.
        /// </summary>
        private static string B =
		"BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQCAgVgCAAAeAAAAHgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP"
		+ "////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAIBAzczMPQAAQEFmKwAAAAAAAAAAAAAAAAAAECcAADMzsz6amRk/AAAAAAAA"
		+ "AAD4KgEAZisAANsPyT8AAAAA2w/Jv+AuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAAAzM7M+mpkZPwAAAAAAAAAA+CoCAFwrAAAAAABAzczMPQAA"
		+ "gMBmKwAA2w/JPwAAAADbD0m/4C4CAKgvAgAAAAAAqC8DAAAAAAAWTgAAFk4AALBPAAAwdQAA";

        protected override void IS()
        {
            _init(B);
        }

        /// <summary>
        /// Returns a new particle object for indices 0 to 3 and null for any other index.
        /// </summary>
        protected override rymFXObject O(int i, object[] o)
        {
            switch(i)
            {
                case 0:
                    return new EeL_btl_crumble02_km02_a04p0();
                case 1:
                    return new EeL_btl_crumble02_km02_a04p1();
                case 2:
                    return new EeL_btl_crumble02_km02_a04p2();
                case 3:
                    return new EeL_btl_crumble02_km02_a04p3();
                default:
                    return null;
            }
        }
        public override uint GetStamp()
        {
            // Returns a fixed stamp value alongside the name below.
            return 2014071712;
        }
        public override string GetName()
        {
            return "EeL_btl_crumble02_km02_a04";
        }
    }
}
