/*
 * Sets up an effect script: IS passes the encoded string B to the base _init, O builds particle
 * emitter 0 or 1 from an index, and GetStamp and GetName return fixed values.
 */
namespace eel
{
  // Script:
  [UnityEngine.AddComponentMenu("EeL/EeL_btl_crumble01_km07_a04")]
  public class EeL_btl_crumble01_km07_a04 : rhyme.rymFXScript
  {
    #region private instance
    private static string B = "AgMAAwACMQACMQAHZWZfcGllY2Vhbm1fYgCAHgAAAB4AAAAeAAAAAgAAAAAAgEAAAIA/zcwsQAAAAEAOAAAA/////wAAAAAAAAEAECcCAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAgECamZk/AACgQGYrAAAAAAAA2w/JPwAAAAAQJwEAAAAAAAAAgD8AAAAAAAAAABAnAAAAAAAAAAAAPwAAAAAAAAAA4C4BAKgvAAAAAAAAFk4AABZOAAAQJwEAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAACgwAAAAAAAAAAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8BAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
#endregion

    #region rymFXScriptBase
protected override void IS()
    {
      this._init(B);
    }

/// <summary>
/// Any index other than 0 or 1 yields null, so only two emitters can be created.
/// </summary>
protected override rhyme.rymFXObject O(int i, object[] o)
    {
      switch(i)
      {
      case 0: return new eel.EeL_btl_crumble01_km07_a04p0();
      case 1: return new eel.EeL_btl_crumble01_km07_a04p1();
      default: return null;
      }
    }

/// <summary>
/// A fixed constant taken as is.
/// </summary>
public override uint GetStamp()
    {
      return 2014071712U;
    }

public override string GetName()
    {
      return "EeL_btl_crumble01_km07_a04";
    }
    #endregion

  } // class
} // namespace
