/*
 * Describes one effect whose data comes from an encoded string. IS hands the string to the base
 * initializer, and O builds the particle part for each index from 0 to 3, returning null for any
 * other index. GetStamp and GetName return fixed values.
 */
using UnityEngine;
using rhyme;

namespace eel{
[AddComponentMenu("EeL/EeL_btl_crumble02_km02_a05")]
public class EeL_btl_crumble02_km02_a05 : rymFXScript {
	/// <summary>
	/// Encoded effect data that _init reads.
	/// </summary>
	private static string B =

    "BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQCAgVgCAAAeAAAA"
  + "HgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAA"
  + "AAAA+CoCAFwrAAAAAIBAzczMPQAAmEFmKwAAAAAAAAAAAAAAAAAAECcAADMzMz6amdk+AAAAAAAA"
  + "AAD4KgEAZisAANsPyT8AAAAA2w/Jv+AuAgCoLwAAAAAAAKgvAQAAAAAAFk4AABAnAAAzMzM+mpnZ"
  + "PgAAAAAAAAAA+CoCAFwrAAAAAIBAAAAAAAAAYMBmKwAA2w/JPwAAAAAAAAAA4C4CAKgvAgAAAAAA"
  + "qC8DAAAAAAAWTgAAFk4AALBPAAAwdQAA";
  
	protected override void IS(){
			_init(B);
		}
	/// <summary>
	/// Factory that maps each part index to its particle class. Any unlisted index yields null.
	/// </summary>
	protected override rymFXObject O(int i,object[] o) {
		switch(i){
		case 0: return new EeL_btl_crumble02_km02_a05p0();
		case 1: return new EeL_btl_crumble02_km02_a05p1();
		case 2: return new EeL_btl_crumble02_km02_a05p2();
		case 3: return new EeL_btl_crumble02_km02_a05p3();
		}
		
		return null;
	}
	
	public override uint GetStamp(){
		return 2014071712;
	}
	public override string GetName(){
		return "EeL_btl_crumble02_km02_a05";
	}
}
}
