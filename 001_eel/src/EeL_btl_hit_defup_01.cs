/*
 * Unity component for one effect. IS hands the embedded string B to the base class's _init, and O
 * builds the part object for each index requested. GetName returns the effect's name and GetStamp
 * a fixed number.
 */
using UnityEngine;




namespace eel
{
  /// <summary>
  /// Lists the component in Unity's Add Component menu under this path.
  /// </summary>
  [AddComponentMenu("EeL/EeL_btl_hit_defup_01")]
  public class EeL_btl_hit_defup_01 : rhyme.rymFXScript
  {
    // バイナリ置き換え部分：ここから
     static string B = "CQMAAzEAAwADNAADMQADNAADMgADMwADNQACNAACMwACMwACM18yAAIzAAI0AAIzAAIzAAIzAAdlZl9hcmVhQQCAB2VmX1BpZWNlQW5tQQAHZWZfc29uaWNfYQAHZWZfZmxhc2hfYgAHZWZfYmFycmllcl9hAAdlZl9mbGFyZV9hAIUHZWZfYmFsbF9hAFoAAAAAAAAAWgAAAAIAAAAAAAAAAACAPwAAwL8AAIBADwAAAP////8AAAAAAAABABAnBgAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAmpmZP83MTD4QJwAAwaoqPgAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAACamZk/4C4CAKgvAAAAAAAAqC8BAAAAAAAWTgAAECcAAAAAAAAqjuM9AAAAAAAAAAD4KgEAZisAANsPyT8AAAAAAAAAAOAuAQCoLwIAAAAAABZOAAAQJwAA6Qo2PXALNj4AAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAQJwAAwaoqPgAAgD8AAAAAAAAAAOAuAQCoLwQAAAAAABZOAAAQJwEAAAAAAAAAgD8AAAAAAgAAABAnAADBqio+AACAPwAAAAAAAAAA+CoBAFwrAAAAAAAAAAAAAAAAgL/gLgQAqC8FAAAAAACoLwYAAAAAAKgvBwAAAAAAqC8IAAAAAAAWTgAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAAAQAAABZOAAAWTgAAsE8BAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwABgBzZV84MDQAADB1AAA=";
    // バイナリ置き換え部分：ここまで



    protected override void IS()
    {
      // B is passed unchanged; _init reads its layout.
      _init(B);
    }



    /// <summary>
    /// Each index from 0 to 8 creates a fresh part whose class name ends in that same number.
    /// </summary>
    protected override rhyme.rymFXObject O(int i, object[] o)
    {
      switch(i) {
      case 0: return new EeL_btl_hit_defup_01p0();
      case 1: return new EeL_btl_hit_defup_01p1();
      case 2: return new EeL_btl_hit_defup_01p2();
      case 3: return new EeL_btl_hit_defup_01p3();
      case 4: return new EeL_btl_hit_defup_01p4();
      case 5: return new EeL_btl_hit_defup_01p5();
      case 6: return new EeL_btl_hit_defup_01p6();
      case 7: return new EeL_btl_hit_defup_01p7();
      case 8: return new EeL_btl_hit_defup_01p8();
      }
      // Any other index yields null.
      return null;
    }


    public override uint GetStamp() { return 2014071712; }
    /// <summary>
    /// Matches the class name and the menu entry.
    /// </summary>
    public override string GetName() { return "EeL_btl_hit_defup_01"; }



  }
}
