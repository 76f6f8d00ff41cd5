/*
 * Registers one effect. IS passes the embedded stream string to _init, and O builds the particle
 * layer objects by index. GetStamp and GetName return a fixed stamp and the effect's name.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using rhyme;
namespace eel
{
	// particle3(通常パーティクル)のクラスを作る.
	//   基底クラスとかの面倒なものは頼んだ (=゜ω゜)
	[AddComponentMenu("EeL/EeL_btl_crumble02_km03_a02")]
	public class EeL_btl_crumble02_km03_a02 : rymFXScript
	{
		static string EeL_btl_crumble02_km03_a02_stream = "BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQCAgVgCAAAeAAAAHgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAA+CoCAFwrAAAAAKBAAAAAPwAAAEBmKwAAAAAAANsPyT8AAAAAECcCAJqZmT0AAAA+AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAAAAAIC/ZisAAAAAAAAAAAAA2w/JP+AuAQCoLwAAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwEAAAAAABZOAAAWTgAAECcCAM3MjD5mZqY+AAAAAAAAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAgBcKwAAAAAAAAAAAAAAAIC/ZisAAAAAAAAAAAAA2w/JP+AuAQCoLwIAAAAAABZOAAAQJwAAAAAAAAAAAD8AAAAAAAAAAOAuAQCoLwMAAAAAABZOAAAWTgAAFk4AALBPAAAwdQAA";
		
		protected override void IS()
		{
			_init(EeL_btl_crumble02_km03_a02_stream);
		}
		
		/// <summary>
		/// Indices 0 to 3 map to the four particle layer classes; any other index gets null.
		/// </summary>
		protected override rymFXObject O(int i, object[] o)
		{
			switch( i )
			{
			case 0: return new EeL_btl_crumble02_km03_a02p0();
			case 1: return new EeL_btl_crumble02_km03_a02p1();
			case 2: return new EeL_btl_crumble02_km03_a02p2();
			case 3: return new EeL_btl_crumble02_km03_a02p3();
			}
			
			return null;
		}
		
		public override uint GetStamp()
		{
			return 2014071712;
		}
		
		public override string GetName()
		{
			// This name matches the class name and the AddComponentMenu entry.
			return "EeL_btl_crumble02_km03_a02";
		}
	}

	
}
