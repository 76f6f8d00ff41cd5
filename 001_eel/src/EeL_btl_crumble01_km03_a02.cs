/*
 * Defines a named effect script that passes its encoded string B to the base _init and supplies
 * its particle objects by index. Index 0 gives EeL_btl_crumble01_km03_a02p0, 1 gives
 * EeL_btl_crumble01_km03_a02p1, and anything else gives null.
 */
namespace eel
{
    using rhyme;
    using UnityEngine;

    [AddComponentMenu("EeL/EeL_btl_crumble01_km03_a02")]
    public class EeL_btl_crumble01_km03_a02 : rymFXScript
    {
        private static string B = "AgMxAAMAAjEAAjEAB2VmX3Ntb2tlX2EAB2VmX3BpZWNlX2EAHgAAAB4AAAAeAAAAAgAAAAAAgMAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgEAAAABAAACAP2YrAAAAAAAA2w/JPwAAAAAQJwIAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAAAAAPwAAAAAAAAAA+CoBAGYrAAAAAAAA2w/JPwAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
	    
        protected override void IS()
        {
            base._init(B);
        }

        protected override rymFXObject O(int i, object[] o)
        {
            if (i == 0)
            {
                return new EeL_btl_crumble01_km03_a02p0();
            }
            if (i == 1)
            {
                return new EeL_btl_crumble01_km03_a02p1();
            }
            return null;
        }

        /// <summary>
        /// Returns a fixed number as-is. GetName returns text matching the class name and the last
        /// part of the component menu path.
        /// </summary>
        public override uint GetStamp()
        {
            return 2014071712u;
        }

        public override string GetName()
        {
            return "EeL_btl_crumble01_km03_a02";
        }
    }
}
