/*
 * Registers an effect component in the Unity menu. IS hands the embedded base_data string to
 * _init, O builds the particle object for each index the base requests, and GetStamp and GetName
 * report fixed identifiers.
 */
using UnityEngine;
using rhyme;

namespace eel {
[AddComponentMenu ("EeL/EeL_btl_crumble02_km07_a02")]
public
class EeL_btl_crumble02_km07_a02 : rymFXScript {
static string base_data = "BAMxAAMAAzEAAwACMQACMQACMQACMQAHZWZfc21va2VfYQAHZWZfcGllY2VfYQCAgVgCAAAeAAAAHgAAAAIAAAAAAIDAAACAP83MLEAAAABADgAAAP////8AAAAAAAABABAnAgAAAAAAAACAPwAAAAAAAAAAECcCADMzMz7NzEw+AAAAAAAAAAD4KgIAXCsAAAAAYEDNzMw9AACQQGYrAADbD8k/AAAAAMK4sr4QJwAAAAAAAAAAgD8AAAAAAAAAAPgqAQBmKwAAAAAAANsPyT8AAAAA4C4BAKgvAAAAAAAAFk4AABAnAAAAAAAAAACAPwAAAAAAAAAA4C4BAKgvAQAAAAAAFk4AABZOAAAQJwIAAAAAAC+ICD0AAAAAAAAAAPgqAgBcKwAAmpkpQM3MTD7NzAxAZisAANsPyT8AAAAAwriyvhAnAAAAAAAAAACAPwAAAAAAAAAA+CoBAGYrAAAAAAAA2w/JPwAAAADgLgEAqC8CAAAAAAAWTgAAECcAAAAAAAAAAIA/AAAAAAAAAADgLgEAqC8DAAAAAAAWTgAAFk4AABZOAACwTwAAMHUAAA==";
	protected override void IS ()
	{
		base._init (base_data);
	}
	protected override rymFXObject O (int i, object[] o)
	{
		// Indices 0 to 3 map to the four particle classes, and any other index yields null.
		switch (i) {
		case 0:
			return new EeL_btl_crumble02_km07_a02p0 ();
		case 1:
			return new EeL_btl_crumble02_km07_a02p1 ();
		case 2:
			return new EeL_btl_crumble02_km07_a02p2 ();
		case 3:
			return new EeL_btl_crumble02_km07_a02p3 ();
		default:
			return null;
		}
	}
	public override uint GetStamp ()
	{
		return 2014071712u;
	}
	/// <summary>
	/// Returns the class's own name.
	/// </summary>
	public override string GetName ()
	{
		return "EeL_btl_crumble02_km07_a02";
	}
}
}
