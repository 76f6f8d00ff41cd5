/*
 * Registers a heal effect as a Unity component. IS hands the packed data_str to _init, and O acts
 * as the factory that turns a part index into its part object; only part 4 receives the object
 * array o, and any index outside 0 to 6 returns null. GetName and GetStamp report fixed identity
 * values.
 */
using System;
using UnityEngine;
using rhyme;
namespace eel
{
  /// <summary>
  /// Lists this component under EeL in Unity's Add Component menu.
  /// </summary>
  [AddComponentMenu("EeL/EeL_btl_range_heal_01")]
        public class EeL_btl_range_heal_01 : rymFXScript {
    /// <summary>
    /// Packed effect description read by _init. The part indices it holds must stay in step with
    /// the cases in O.
    /// </summary>
    static private string data_str = "BwMzAAMAAzEAAzIAAwADMQADMgACMwACNAACMwACMwACMwACMwACMwAHZWZfZmxhcmVfYwAHZWZfcmluZ19iAIGBB2VmX3dhdGVyZHJvcF9hAISEeAAAAAAAAAB4AAAAAgAAAAAAAAAAAAAAAAAAAAAAgEAPAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAAQJwAAn6qqPgAAYD8AAAAAAAAAAPgqAQBcKwAAAAAAAM3MzD0AAAAA4C4EAKgvAAAAAAAAqC8BAAAAAACoLwIAAAAAAKgvAwAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAACAQAAAAADgLgEAqC8EAAIAAACyLwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAIA/AAAAAKgvBQAAAAAAsi8AAAAAAADYD8k/AAAAAAAAAAAAAIA/AAAAAAAAIEGoLwYAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAMgyAQAsMwAAAAAAAAEAAAAWTgAAFk4AALBPAQAAAAAAAQAAAAAAAAAAAIA/AAAAAAAAAAAMAAYAc2VfODQwAAAwdQAA";

	                /*************************************************/
    // @要 カスタム
    /*************************************************/
        // データをロードして諸々初期化
        protected override void IS(){
            _init(data_str);
        }

        // インスタンス生成
        protected override rymFXObject O(int i,object[] o){
            // Indices 0 to 6 map one-to-one to part classes p0 to p6.
            switch(i){
                case 0: return new EeL_btl_range_heal_01p0();
                case 1: return new EeL_btl_range_heal_01p1();
                case 2: return new EeL_btl_range_heal_01p2();
                case 3: return new EeL_btl_range_heal_01p3();
                case 4: return new EeL_btl_range_heal_01p4(o);
                case 5: return new EeL_btl_range_heal_01p5();
                case 6: return new EeL_btl_range_heal_01p6();
            }
            return null;
        }

        public override UInt32 GetStamp() { return 2014071712U; }
        /// <summary>
        /// Matches the class name and the menu path above.
        /// </summary>
        public override string GetName() { return "EeL_btl_range_heal_01"; }
	                 };
}
