/*
 * Unity component that defines this effect. IS passes the embedded serialized string to the base
 * initializer, O is a factory that builds an object for each index, and GetStamp and GetName
 * return fixed identifiers.
 */
using UnityEngine;
using rhyme;

namespace eel
{
/// <summary>
/// Lists the component under this path in Unity's Add Component menu.
/// </summary>
[AddComponentMenu("EeL/EeL_btl_crumble02_km03_a04")]
public class EeL_btl_crumble02_km03_a04 : rymFXScript
{
#region
private static string _SDT_ = "BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQCAgVgCAAAeAAAAHgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAAC/AACAPwAASEFmKwAAAAAAAAAAAAAAAAAAECcCAM3MTD3NzMw9AAAAAAAAAAD4KgEAXCsAAAAAAMAAAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAAAAAAAAAAAAgL9mKwAAAAAAAAAAAADbD8k/4C4BAKgvAAAAAAAAFk4AABAnAAAAAAAAAAAAPwAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwIAmpkZPs3MTD4AAAAAAAAAAPgqAQBcKwAAAAAAQAAAAAAAAAAAECcAAAAAAAAAAIA/AAAAAAAAAAD4KgIAXCsAAAAAAAAAAAAAAACAv2YrAAAAAAAAAAAAANsPyT/gLgEAqC8CAAAAAAAWTgAAECcAAAAAAAAAAAA/AAAAAAAAAADgLgEAqC8DAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
#endregion

protected override void IS()
{
base._init(_SDT_);
}

#region
protected override rymFXObject O(int i, params object[] o)
{
switch(i)
{
case 0: return new EeL_btl_crumble02_km03_a04p0();
case 1: return new EeL_btl_crumble02_km03_a04p1();
case 2: return new EeL_btl_crumble02_km03_a04p2();
case 3: return new EeL_btl_crumble02_km03_a04p3();
// Any other index yields null.
default: return null;
}
}
#endregion

public override uint GetStamp()
{
return 2014071712;
}

public override string GetName()
{
return "EeL_btl_crumble02_km03_a04";
}
}
}
