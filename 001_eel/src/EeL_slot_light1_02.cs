/*
 * Sets up a Unity component that passes an encoded data string to its base class at initialization
 * and, when asked by index, creates one of eight emitter objects for the effect, along with a
 * fixed stamp and name.
 */
namespace eel
{
	using rhyme;
	using UnityEngine;
	[AddComponentMenu("EeL/EeL_slot_light1_02")]
	public class EeL_slot_light1_02 : rymFXScript
	{
		static string B="CAMAAwADAAMAAwADAAMAAwACNV8yAAIzXzQAgIGAgYCBB2VmX2ZsYXNoX2IAB2VmX2JhbGxfYQCAgYCBgIE8AAAAHgAAADwAAAABAAAAAAAAAAAAAAAAAAAAAAAAAA4AAAD/////AAAAAAAAAQAQJwQAAAAAAAAAgD8BAAAAAAAAABAnAAAAAAAAAACAPwEAAAAAAAAA+CoBAFwrAAAAACVDAAAqQwAAAADgLgEAqC8AAAEAAACyLwAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAP6gvAQAAAAAAFk4AABAnAAAAAAAAAACAPwEAAAAAAAAA+CoBAFwrAAAAACXDAAAqQwAAAADgLgEAqC8CAAEAAACyLwAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAP6gvAwAAAAAAFk4AABAnAADBqio+AACAPwEAAAAAAAAA+CoBAFwrAAAAABtDAACMQgAAAADgLgEAqC8EAAEAAACyLwAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAP6gvBQAAAAAAFk4AABAnAADBqio+AACAPwEAAAAAAAAA+CoBAFwrAAAAABvDAACMQgAAAADgLgEAqC8GAAEAAACyLwAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAP6gvBwAAAAAAFk4AABZOAACwTwAAMHUAAA==";
		override protected void IS()
		{
			// B goes to the base initializer unchanged; nothing else in this class reads it.
			base._init(B);
		}

		override protected rymFXObject O( int i , object[] o )
		{
			// Even indices build emitters that take the object array o, odd ones build emitters
			// with no arguments; any index outside 0 to 7 returns null.
			switch( i )
			{
				case 0:
					return (rymFXObject)new EeL_slot_light1_02p0( o );
				case 1:
					return (rymFXObject)new EeL_slot_light1_02p1();
				case 2:
					return (rymFXObject)new EeL_slot_light1_02p2( o );
				case 3:
					return (rymFXObject)new EeL_slot_light1_02p3();
				case 4:
					return (rymFXObject)new EeL_slot_light1_02p4( o );
				case 5:
					return (rymFXObject)new EeL_slot_light1_02p5();
				case 6:
					return (rymFXObject)new EeL_slot_light1_02p6( o );
				case 7:
					return (rymFXObject)new EeL_slot_light1_02p7();
			}
			return null;
		}

		public override uint GetStamp()
		{
			return 2014071712u;
		}

		public override string GetName()
		{
			return "EeL_slot_light1_02";
		}
	}
}
