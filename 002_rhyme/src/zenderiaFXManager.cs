using UnityEngine;

namespace rhyme {
	/// <summary>
	/// Settings and hooks shared by every effect; zenderiaFX reads them.
	/// </summary>
	public static class zenderiaFXManager {
		public delegate bool QueryDestroyFxFunction(zenderiaFX fx);
		public delegate void ResourceLoadFunction(zenderiaFX.ResourceLoadWork work);
		public delegate void InitFxFunction(zenderiaFX fx, bool binary);

		// Live effects.
		public static int FxNum;
		// A nonzero value freezes every effect's frame.
		public static int MasterStopFlags;
		public static float MasterPlayRate = 1.0f;
		// When set, every effect without Cameras of its own draws for these; only the first advances time.
		public static Camera[] MasterCameras;
		// Camera used before Camera.main.
		public static Camera TargetCamera;
		// Returns false to keep an effect that asks to be destroyed.
		public static QueryDestroyFxFunction QueryDestroyFxDelegate;
		// When set, plug init waits until the callee calls fx.ResourceLoadComplete().
		public static ResourceLoadFunction ResourceLoadDelegate;
		public static InitFxFunction InitFxDelegate;
		public static zenderiaFX.CallbackFunction DestroyFxDelegate;

		public static void Log(string message) {
			Debug.Log(message);
		}
	}
}
