/*
 * Hands an encoded data string to _init when IS runs, and builds the effect's six parts on request
 * through O. GetName returns the same string as the class name.
 */
using UnityEngine;
namespace eel {
  [AddComponentMenu("EeL/EeL_btl_crumble02_km04_a05")]
  public class EeL_btl_crumble02_km04_a05 : rhyme.rymFXScript {
    const string DATA =
      "BgMAAwADMQADMgADAAMxAAIzAAIxAAIzAAIxAAIxAAIzAAdlZl9lbGVjX2EAB2VmX3Ntb2tlX2EAB2VmX2ZsYXJlX2IAgQdlZl9waWVjZWFubV9iAIJ4AAAAPAAAAHgAAAABAAAAmpmJwM3MjD8AANBAAAAAQA8AAAD/////AAAAAAAAAQAQJwMAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAmpmJwM3MjD8AANBAECcAAAAAAAAAAIA/AAAAAAAAAADgLgEAqC8AAAAAAAAWTgAAECcAAAAAAD8AAIA/AAAAAAAAAADgLgEAqC8BAAEAAACyLwAABAAAAAAAAADYD8k/lgoGPwAAAADNzMw9AAAAAKgvAgAAAAAAFk4AABAnAAAAAAAAAAAAPgAAAAAAAAAA4C4DAKgvAwAAAAAAqC8EAAAAAACoLwUAAAAAABZOAAAWTgAAsE8AADB1AAA=";

    protected override void IS() {
      _init(DATA);
    }


    //----


    protected override rhyme.rymFXObject O(int i,
				   object[] o) {
      // The index selects the part class, only index 1 receives the object array, and any index
      // outside 0 to 5 yields null.
      switch (i) {
        case 0: return new EeL_btl_crumble02_km04_a05p0();
        case 1: return new EeL_btl_crumble02_km04_a05p1(o);
        case 2: return new EeL_btl_crumble02_km04_a05p2();
        case 3: return new EeL_btl_crumble02_km04_a05p3();
        case 4: return new EeL_btl_crumble02_km04_a05p4();
        case 5: return new EeL_btl_crumble02_km04_a05p5();

      }

      return null;

    }
    

    public override uint GetStamp() {
      return 2014071712;
    }

    
    public override string GetName() { 
      return "EeL_btl_crumble02_km04_a05";
    }
  }
}
