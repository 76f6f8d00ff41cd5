/*
 * Registers an effect component under the EeL menu whose whole definition is the packed string B.
 * IS hands B to _init, and GetName and GetStamp return fixed identifiers.
 */
using UnityEngine;
using rhyme;

namespace eel
{
  [AddComponentMenu("EeL/EeL_btl_boss_10102054")]
  public class EeL_btl_boss_10102054 : rymFXScript
  {
    /// <summary>
    /// Handed unchanged to _init in IS; this class never reads or edits its content.
    /// </summary>
    static string B = "AQQAAjFfNAAHZWZfdGV4dF9ib3NzMDEALAEAAAAAAAAsAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcBAAAAAAAAAIA/AAAAAAAAAAD4KgEA1CsAAAQAAAAAAAAACtcjPQrXoz0AAIA/AAAAQAAAAEAAAIA/AACAPwAAcEEAAIA/AACAPwAAgD8AAIA/AACAPwAAgD8AAIA/ECcAAAAAAAAAAIA/AAAAAAAAAAD4KgIAyisAAAMAAAAAAAAACtejPQAAgD8AAAAAAAAAAAAAAAAAAAAAAAAAAFB3Vj4AAAAAAAAAAFB3Vj7eKwAABgAAAAAAAAAK16M9zczMPZqZmT5mZmY/AACAPwAAgD4AAIA+AACAPgAAAAAAAIA+AACAPgAAgD4AAIA/AACAPwAAgD8AAIA/AACAPwAAgD4AAIA+AACAPgAAgD8AAIA+AACAPgAAgD4AAIA/AACAPgAAgD4AAIA+AAAAAOAuAQBELwAAAAAAAAAAAAAAAAAAAAA0RAAAtEMAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD8AAIA/AAAAPxZOAAAWTgAAsE8AADB1AAA=";

    protected override void IS()
    {
      _init( B );
    }

    public override uint GetStamp()
    {
      // A fixed value returned as-is.
      return 2014071712u;
    }

    public override string GetName()
    {
      return "EeL_btl_boss_10102054";
    }
  }
}
