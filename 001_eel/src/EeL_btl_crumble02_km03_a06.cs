/*
 * Registers the effect as a Unity component. IS hands the embedded encoded data to base._init, and
 * O builds a new particle object for an index. Index 0 and 1 give the two particle classes, and
 * any other index gives null.
 */
using UnityEngine;
using rhyme;

namespace eel
{
    [AddComponentMenu("EeL/EeL_btl_crumble02_km03_a06")]
    public class EeL_btl_crumble02_km03_a06 : rymFXScript
    {
        public EeL_btl_crumble02_km03_a06() { }

        private static string s_data = "AgMxAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlX2EAWAIAAB4AAAAeAAAAAgAAAAAAgMAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAEMEAAIA/AABIQWYrAAAAAAAAAAAAAAAAAAAQJwIAzcxMPc3MzD0AAAAAAAAAAPgqAQBcKwAAAACAPwAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAAAAAAAAAAACAv2YrAAAAAAAAAAAAANsPyT/gLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";

        protected override void IS()
        {
            base._init(s_data);
        }

        /// <summary>
        /// Creates a new instance on each call; the o argument is not read.
        /// </summary>
        protected override rymFXObject O(int i, object[] o)
        {
            switch (i)
            {
                case 0:
                    return new EeL_btl_crumble02_km03_a06p0();
                case 1:
                    return new EeL_btl_crumble02_km03_a06p1();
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
            return "EeL_btl_crumble02_km03_a06";
        }
    }
}
