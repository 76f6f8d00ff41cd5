    /*
     * Declares an effect script whose setup passes an embedded data string to the base initializer
     * and whose factory creates one particle object, for index 0.
     */
    using UnityEngine;
    using rhyme;
    namespace eel{
    [AddComponentMenu("EeL/EeL_slot_reel_rool_01")]
    public class EeL_slot_reel_rool_01 : rymFXScript
    {
    public EeL_slot_reel_rool_01():base(){}
    static string ms_fx_data="AQMAAjEAB2VmX3RpcmUAeAAAAAAAAAB4AAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAOAAAA/////wAAAAAAAAEAECcAAAAAAAAAAIA/AQAAAAAAAAD4KgEAXCsAAAAAAAAAADlDAAAAAOAuAQCoLwAAAAAAABZOAACwTwAAMHUAAA==";
    protected override void IS(){
        // The packed string is handed unchanged to _init.
        base._init(ms_fx_data);
    }
    protected override rymFXObject O(int i,object[] o){
        int index = i;
        // Any index other than 0 yields null.
        if (index==0){
            return new EeL_slot_reel_rool_01p0();
        }
        return null;
    }
    public override uint GetStamp(){
        return 2014071712u;
    }
    public override string GetName(){
        return "EeL_slot_reel_rool_01";
    }
    }
}
