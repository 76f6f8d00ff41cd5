/*
 * Registers a Unity effect component that sets itself up from an embedded data string and creates
 * its particle parts on request.
 */
using UnityEngine;
using rhyme;
namespace eel {
	[AddComponentMenu("EeL/EeL_btl_crumble01_km04_a02") ]
	public class EeL_btl_crumble01_km04_a02 : rymFXScript {
        static string ms_data = (
"AgMAAzEAAjEAAjMAB2VmX3BpZWNlYW5tX2IAB2VmX2ZsYXJlX2IAHgAAAB4AAAAeAAAAAgAAAAAAgEAA" +
"AIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgE" +
"CamZk/zcwsQGYrAAAAAAAA2w/JPwAAAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAgCoLwAAAAAAAKgv" +
"AQAAAAAAFk4AABZOAACwTwAAMHUAAA==");
        protected override void IS() {
            base._init(ms_data );
        }
        /// <summary>
        /// Factory for the effect's parts: index 0 and 1 give the two particle classes, and any
        /// other index gives null.
        /// </summary>
        protected override rymFXObject O(int i, object[] o) {
            switch(i) {
            case 0:
                return new EeL_btl_crumble01_km04_a02p0();
            case 1:
                return new EeL_btl_crumble01_km04_a02p1();
            }
            return null;
        }
        public override uint GetStamp() {
            return 2014071712;
        }
        public override string GetName() {
            return "EeL_btl_crumble01_km04_a02";
        }
    }
}
