/*
 * Registers a two-part effect script: IS passes the embedded data string to _init, and O builds
 * the particle part for each index requested.
 */
namespace eel
{
    [UnityEngine.AddComponentMenu("EeL/EeL_btl_item_get_02")]
	public class EeL_btl_item_get_02 : rhyme.rymFXScript
	{
        //--------

		static string B = "AwMAAzEABQACNQACNQACMwAHZWZfZmxhc2hfYgAHZWZfZmxhc2hfYQAHZWZfdHJhaWxfYQA8AAAAAAAAADwAAAABAAAAAAAAAAAAAAAAAAAAAAAAQA4AAAD/////AAAAAAAAAQAQJwAAAAAAAAAAgD8AAAAAAAAAAOAuAwCoLwAAAAAAAKgvAQAAAAAADDAAAAIAAAAAAgADAQEAAAMAAAAAAABAAADwQc3MTD0AAIA/AACAPwAAoEEAAAA/AAAAAAAAgD924EA/AAAAAAAAAAAAAIA/WcAAPwAAAAAAAIA/AACAP1nAAD8AAAAAAACAPwAAgD9ZwAA/AAAAAAAAgD8AAAAAAAAAAAAAgD8AAIA/AAAAAAAAAAAWTgAAsE8AADB1AAA=";

		protected override void IS()
		{
			_init( B );
		}

		protected override rhyme.rymFXObject O(int i, params object[] o)
		{
			// Index 0 gives the 02p0 part and 1 gives 02p1; any other index returns null.
			switch (i) {
			case 0:
				return new eel.EeL_btl_item_get_02p0();
			case 1:
				return new eel.EeL_btl_item_get_02p1();
			default:
				break;
			}
			return null;
		}

		//--------

		override public uint GetStamp()
		{
			return (2014071712);
		}

		//--------

		override public string GetName()
		{
			return "EeL_btl_item_get_02";
		}
	}
}
