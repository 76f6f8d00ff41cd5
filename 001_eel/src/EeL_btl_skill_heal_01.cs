/*
 * Registers a Unity component for an effect script that hands its embedded data string to the
 * rhyme runtime in IS. It then builds part objects by index through O, and reports a fixed stamp
 * and name.
 */
using UnityEngine;

namespace eel
{
  [AddComponentMenu("EeL/EeL_btl_skill_heal_01")]
  public class EeL_btl_skill_heal_01 : rhyme.rymFXScript
  {
    #region Rhyme_Export
    /// <summary>
    /// Data string passed unchanged to _init; nothing in this class reads it directly.
    /// </summary>
    private static string B = "CAMAAzEAAzQAAzMAAzYAAzQAAzIAAzEAAjQAAjMAAjQAAjMAAjMAAjMAAjNfMgACMwAHZWZfYXJlYUEAgAdlZl9mbGFyZV9hAAdlZl9mbGFyZV9jAAdlZl93YXRlcmRyb3BfYQAHZWZfc29uaWNfYQAHZWZfbGluZV9kAIQ8AAAAAAAAADwAAAACAAAAAAAAAAAAAEAAAAAAAADAQA4AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAgD8AAAAAECcAAM3MTD4AAAA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAIC/AAAAAOAuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAgAAAAAAAACAPwAAAAACAAAAECcAAM3MTD4AAEA/AAAAAAAAAAD4KgEAXCsAAAAAAAAAAAAAAACAv+AuAwCoLwIAAAAAAKgvAwAAAAAAqC8EAAAAAAAWTgAAECcAAAAAAAByiAg+AAAAAAAAAADgLgEAqC8FAAAAAAAWTgAAFk4AABAnAQAAAAAAAACAPwAAAAAAAAAAECcAAHKICD4AAEA/AAAAAAAAAADgLgIAqC8GAAAAAACoLwcAAAAAABZOAAAWTgAAFk4AALBPAAAwdQAA";
    
    protected override void IS() { _init(B); }
    
    /// <summary>
    /// Factory for effect parts: indices 0 to 7 map one-to-one onto the p0 to p7 classes, and any
    /// other index yields null.
    /// </summary>
    protected override rhyme.rymFXObject O(int i, object[] o)
    {
      switch (i)
      {
      case 0:
        return new EeL_btl_skill_heal_01p0();
      case 1:
        return new EeL_btl_skill_heal_01p1();
      case 2:
        return new EeL_btl_skill_heal_01p2();
      case 3:
        return new EeL_btl_skill_heal_01p3();
      case 4:
        return new EeL_btl_skill_heal_01p4();
      case 5:
        return new EeL_btl_skill_heal_01p5();
      case 6:
        return new EeL_btl_skill_heal_01p6();
      case 7:
        return new EeL_btl_skill_heal_01p7();
      default:
        return null;
      }
    }
    
    /// <summary>
    /// Returns a fixed constant that is not computed from the data.
    /// </summary>
    public override uint GetStamp()
    {
      return 2014071712;
    }
    
    public override string GetName()
    {
      return "EeL_btl_skill_heal_01";
    }
    #endregion
  }

}
