/*
 * Effect script that initialises from the serialized string B and creates one emitter,
 * EeL_btl_slot_rool_01p0, for index 0; any other index yields null.
 */
namespace eel {
    using rhyme;
    using UnityEngine;

    [AddComponentMenu("EeL/EeL_btl_slot_rool_01")]
    public class EeL_btl_slot_rool_01 : rymFXScript
    {
        protected override void IS()
        {
            _init(B);
        }

        protected override rymFXObject O(int i, object[] o)
        {
            switch (i)
            {
                case 0: return new EeL_btl_slot_rool_01p0();
            }
            return null;
        }

        public override uint GetStamp()
        {
            return 2014071712;
        }

        public override string GetName()
        {
            return "EeL_btl_slot_rool_01";
        }

        /// <summary>
        /// Serialized effect data handed to _init when IS runs; nothing else reads it here.
        /// </summary>
        private static string B = "AgMABAACMQACMQAHZWZfc2xvdF91aQAHZWZfc2xvdF91aTIACgAAAAAAAAAKAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAAAgwRAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAALBBAAC4wQAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAqEEAALjBAAAAAOAuAQBELwAAAQAAAAAAAAABAQAAAAAUQgAAFEIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAIA/AACAPxZOAAAWTgAAsE8AADB1AAA=";
    }
}
