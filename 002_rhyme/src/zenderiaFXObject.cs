using UnityEngine;

namespace rhyme {
	/// <summary>
	/// Root of the effect objects: the camera info layers read (as rymFXObject._cam_*) while
	/// zenderiaFX updates and draws the plugs for one camera.
	/// </summary>
	public class zenderiaFXObject {
		public static Camera _camera;
		public static Vector3 _cam_pos;
		public static Quaternion _cam_rot = Quaternion.identity;
		public static Vector3 _cam_right = Vector3.right;

		/// <summary>
		/// null clears the info (after the plug updates).
		/// </summary>
		public static void SetCamInfo(Camera camera) {
			_camera = camera;
			if (camera != null) {
				Transform t = camera.transform;
				_cam_pos = t.position;
				_cam_rot = t.rotation;
				_cam_right = t.right;
			} else {
				_cam_pos = Vector3.zero;
				_cam_rot = Quaternion.identity;
				_cam_right = Vector3.right;
			}
		}
	}
}
