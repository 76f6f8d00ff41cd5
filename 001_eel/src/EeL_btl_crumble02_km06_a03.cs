/*
 * Registers the crumble effect as a component under the EeL menu and wires its parts together. IS
 * hands the embedded string B to base._init. O builds the particle object for index 0, 1 or 2 and
 * returns null for any other index. GetStamp and GetName return fixed identifying values.
 */
using UnityEngine; 
using rhyme; 

namespace eel
{
[AddComponentMenu( "EeL/EeL_btl_crumble02_km06_a03" )]
public class EeL_btl_crumble02_km06_a03 : rymFXScript
{ 
    protected override void IS()
    {
        base._init(B);
    }

    protected override rymFXObject O(int i,object[] o)
    {
        switch (i)
        {
            case 0: return new EeL_btl_crumble02_km06_a03p0();
            case 1: return new EeL_btl_crumble02_km06_a03p1();
            case 2: return new EeL_btl_crumble02_km06_a03p2();
            default: break;
        }
        return null;
    }

    public override uint GetStamp()
    {
        return 2014071712;
    }

    public override string GetName()
    {
        return "EeL_btl_crumble02_km06_a03";
    }
    
    private static string B = "AwMAAzEAAzEAAjEAAjEAAjEAB2VmX3BpZWNlX2EAB2VmX3Ntb2tlX2EAgVgCAAAeAAAAHgAAAAIAAAAAAIBAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAAECcCAAAAAADNzEw9AAAAAAAAAAD4KgIAXCsAAAAAgMCamZk/AAAgQGYrAAAAAAAA2w/JvwAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAOAuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAADNzEy+ZisAAAAAAADbD8k/AAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAECcAAJqZ2T4zM/M+AAAAAAAAAAD4KgIAXCsAAAAAkMDNzMw9AAAgQGYrAAAAAAAAAAAAANsPyT/gLgEAqC8CAAAAAAAWTgAAFk4AALBPAAAwdQAA";
} 
}
