/*
 * Sets up a shot-fire effect component. IS passes the encoded string B to base._init. O builds the
 * particle object for index 0, 1 or 2 and returns null for any other index. GetStamp and GetName
 * return fixed values.
 */
namespace eel
{
	using rhyme;
	/// <summary>
	/// Lists the component in Unity's Add Component menu under EeL.
	/// </summary>
	[UnityEngine.AddComponentMenu("EeL/EeL_btl_shot_fire_01")]
	public class EeL_btl_shot_fire_01 : rymFXScript
	{
		#region STATIC
		static string B
			= "AwMxAAMyAAMzAAIzAAIzAAIzAAdlZl9maXJlX2EAB2VmX2ZsYXJlX2E"
			 +"AB2VmX3NvbmljX2EAHgAAAAAAAAAeAAAAAgAAAAAAAAAAAAAAAAAAAAAA"
			 +"gD8PAAAA/////wAAAAAAAAEAECcDAAAAAAAAAIA/AAAAAAAAAAD4KgEA"
			 +"XCsAAAAAAAAAAAAAAAAAABAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAFwr"
			 +"AAAAAAAAAAAAAAAAAADgLgIAqC8AAAAAAACoLwEAAAAAABZOAAAQJwAA"
			 +"n6qqPrCqKj8AAAAAAAAAAPgqAQBcKwAAAAAAAAAAAAAAAAAA4C4BAKgv"
			 +"AgAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAAyDIBACwzAAAAAAAA"
			 +"AQAAABZOAAAWTgAAsE8BAAAAAAABAAAAAAAAAAAAgD8AAAAAAAAAAAwA"
			 +"BgBzZV84MjYAADB1AAA=";
		#endregion
		#region PUBLIC
		#endregion
		#region PRIVATE
		protected override void IS()
		{
			base._init( B );
		}
		protected override rymFXObject O( int i, object[] o )
		{
			switch ( i )
			{
				case 0: return new EeL_btl_shot_fire_01p0();
				case 1: return new EeL_btl_shot_fire_01p1();
				case 2: return new EeL_btl_shot_fire_01p2();
			}
			return null;
		}
		#endregion
		public override uint GetStamp() { return 2014071712; }
		public override string GetName() { return "EeL_btl_shot_fire_01"; }
	}
}
