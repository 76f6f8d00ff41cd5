/*
 * Defines a three-part effect script on the rymFXScript base: IS passes the embedded s_data string
 * to base._init, and O returns a new EeL_btl_bike_spark_01p0, p1 or p2 object for index 0, 1 or 2.
 * GetStamp and GetName return fixed values.
 */
namespace eel
{
    using rhyme;
    using UnityEngine;
    [AddComponentMenu("EeL/EeL_btl_bike_spark_01")]
    public class EeL_btl_bike_spark_01 : rymFXScript
    {
        private static string s_data = "AwMAAzYAAzEAAjMAAjUAAjUAB2VmX2xpbmVfYwAHZWZfZmxhcmVfYQAHZWZfc29uaWNfYQAeAAAAHgAAAB4AAAACAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwIAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA4C4DAKgvAAAAAAAAqC8BAAAAAACoLwIAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQAAAAAAAAAAAAA/AAAAAAAAAAAMAAYAc2VfNDA0AAAwdQAA";
        protected override void IS()
        {
            base._init(s_data);
        }

        protected override rymFXObject O(int index, object[] args)
        {
            switch (index)
            {
                case 0:
                    return new EeL_btl_bike_spark_01p0();

                case 1:
                    return new EeL_btl_bike_spark_01p1();

                case 2:
                    return new EeL_btl_bike_spark_01p2();
            }
            // Any index outside 0 to 2 yields null; args is not read.
            return null;
        }

        public override uint GetStamp()
        {
            return 2014071712u;
        }

        public override string GetName()
        {
            return "EeL_btl_bike_spark_01";
        }
    }
}
