// A plain stand-in for Unity's AndroidJavaClass (not the real JNI bridge): the stand-in class of
// that Java name, for CallStatic/GetStatic (see AndroidJavaObject.cs).
namespace UnityEngine
{
	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(FindClass(className), null)
		{
		}
	}
}
