/*
 * Registers a Unity component that builds its effect from the serialized data in B and creates its
 * particle parts on request by index. IS hands B to _init, and O is the factory that maps each
 * index from 0 to 11 to a new instance of the matching numbered part class, returning null for any
 * other index. GetStamp and GetName return fixed values that identify this script.
 */
using rhyme;
using UnityEngine;

namespace eel {
  /// <summary>
  /// Lists the component in Unity's Add Component menu under EeL.
  /// </summary>
  [AddComponentMenu("EeL/EeL_btl_restart_02")]
  public class EeL_btl_restart_02 : rymFXScript {
    /// <summary>
    /// Passed unchanged to _init in IS; nothing else here reads it.
    /// </summary>
    private static string B = "DAMAAwADAAMAAwADAAMAAwADAAMAAwADAAIxXzQAgICAAjUAAjUAAjUAAjUAAjVjMgCIiIgHZWZfdGV4dF9kAICAgICAgICAgICAlgAAAAAAAACWAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAAQJwQAAAAAAAAAgD8AAAAAAAAAAPgqAQDeKwAABAAAAAAAAAAAAAA/zcxMPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/AACAP83MzD4AAAAAAACAPwAAgD8AAAAAAAAAAAAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAcMMAAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAcogIPgAAgD8AAAAAAAAAAPgqAQBcKwAAAACgwgAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABAnAACUiIg+AACAPwAAAAAAAAAA+CoBAFwrAAAAAKBCAAAAAAAAAADgLgEAqC8CAAAAAAAWTgAAECcAAM3MzD4AAIA/AAAAAAAAAAD4KgEAXCsAAAAAcEMAAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAWTgAAECcEAPru7j6amRk/AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwwwAAAAAAAAAA4C4BAKgvBAAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAKDCAAAAAAAAAADgLgEAqC8FAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoEIAAAAAAAAAAOAuAQCoLwYAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAABwQwAAAAAAAAAA4C4BAKgvBwAAAAAAFk4AABZOAAAQJwQAzczMPvru7j4AAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAHDDAAAAAAAAAADgLgEAqC8IAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgEAXCsAAAAAoMIAAAAAAAAAAOAuAQCoLwkAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAACgQgAAAAAAAAAA4C4BAKgvCgAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwrAAAAAHBDAAAAAAAAAADgLgEAqC8LAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
    protected override void IS() {
      this._init(B);
    }
    /// <summary>
    /// The params argument is not used; an index outside 0 to 11 yields null instead of a part.
    /// </summary>
    protected override rymFXObject O(int i, params object[] o) {
      switch (i) {
        case 0:
          return new EeL_btl_restart_02p0();
        case 1:
          return new EeL_btl_restart_02p1();
        case 2:
          return new EeL_btl_restart_02p2();
        case 3:
          return new EeL_btl_restart_02p3();
        case 4:
          return new EeL_btl_restart_02p4();
        case 5:
          return new EeL_btl_restart_02p5();
        case 6:
          return new EeL_btl_restart_02p6();
        case 7:
          return new EeL_btl_restart_02p7();
        case 8:
          return new EeL_btl_restart_02p8();
        case 9:
          return new EeL_btl_restart_02p9();
        case 10:
          return new EeL_btl_restart_02p10();
        case 11:
          return new EeL_btl_restart_02p11();
        default:
          return null;
      }
    }
    /// <summary>
    /// Returns the same constant on every call, independent of any state.
    /// </summary>
    public override uint GetStamp() {
      return 2014071712;
    }
    /// <summary>
    /// Returns the same text as the class name.
    /// </summary>
    public override string GetName() {
      return "EeL_btl_restart_02";
    }
  }
}
