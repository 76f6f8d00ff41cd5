// A plain stand-in for the game's push-notice Java plugin (not the real thing, no push service):
// gcmRegister answers at once through the named GameObject and method with a registration id
// made from the project id and this machine.
using System;
using System.Security.Cryptography;
using System.Text;
using com.unity3d.player;

namespace jp.dratalia.amber
{
	public class AmbPushNoticePlugin
	{
		// The last id handed out.
		public static string registrationId;

		public void gcmRegister(string projectId, string gameObjectName, string methodName)
		{
			byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(projectId + "/" + Environment.MachineName));
			registrationId = Convert.ToHexString(hash).ToLowerInvariant();
			UnityPlayer.UnitySendMessage(gameObjectName, methodName, registrationId);
		}
	}
}
