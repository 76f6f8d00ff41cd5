namespace rhyme {
	/// <summary>
	/// Anything that can be a child object of a particle (element type of the layers'
	/// child_objects arrays).
	/// </summary>
	public class rymFXObjectBase : zenderiaFXObject {
	}
}
