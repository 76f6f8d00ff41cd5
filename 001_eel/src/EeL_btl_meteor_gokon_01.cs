/*
 * Registers a single-part effect script: IS passes the embedded data string to _init, and O builds
 * the particle part requested by index.
 */
namespace eel
{
    [UnityEngine.AddComponentMenu("EeL/EeL_btl_meteor_gokon_01")]
	public class EeL_btl_meteor_gokon_01 : rhyme.rymFXScript
	{
		static string B = "AgUAAwACNQACNQAHZWZfdHJhaWxfYQAHZWZfZmxhcmVfYQAKAAAAAAAAAAoAAAADAAAAAAAAAAAAAAAAAAAAAAAAQA4AAAD/////AAAAAAAAAQAQJwEAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAgD8AAAAA4C4BAAwwAAAAAAAAAAIABQEBAAADAAAAAAAAQAAA8EHNzEw9AACAPwAAgD8AAKBBAAAAPwAAAAAAAIA/AACAPwAAAAAAAIA/AACAP1nAAD8AAAAAAAAAAAAAgD9ZwAA/AAAAAAAAAAAAAIA/WcAAPwAAAAAAAAAAAAAAAAAAAAAAAIA/AACAPwAAAAAAAAAAECcBAAAAAAAAAIA/AAAAAAIAAAAQJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAIC/4C4BAKgvAAAAAAAAFk4AABZOAAAWTgAAsE8AADB1AAA=";

		protected override void IS()
		{
			_init( B );
		}

		protected override rhyme.rymFXObject O(int i, params object[] o)
		{
			// Only index 0 maps to a part, 01p0; any other index returns null.
			switch (i) {
			case 0:
				return new eel.EeL_btl_meteor_gokon_01p0();
			default:
				break;
			}
			return null;
		}

		//--------

		override public uint GetStamp()
		{
			// Returns a fixed stamp number, the same value the other effect script in this set
			// returns.
			return (2014071712);
		}

		//--------

		override public string GetName()
		{
			return "EeL_btl_meteor_gokon_01";
		}
	}
}
