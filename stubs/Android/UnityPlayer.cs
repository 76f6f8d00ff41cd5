// A plain stand-in for Unity's Java class com.unity3d.player.UnityPlayer (not the real thing):
// the current activity, and UnitySendMessage, the path by which a plugin answers a GameObject
// by name (find it, SendMessage the method with the string).
using UnityEngine;

namespace com.unity3d.player
{
	public class UnityPlayer
	{
		public static android.app.Activity currentActivity = new android.app.Activity();

		public static void UnitySendMessage(string gameObjectName, string methodName, string message)
		{
			GameObject go = GameObject.Find(gameObjectName);
			if (go == null) {
				Debug.LogError("SendMessage: object " + gameObjectName + " not found!");
				return;
			}
			go.SendMessage(methodName, message);
		}
	}
}
