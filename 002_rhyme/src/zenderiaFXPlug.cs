using UnityEngine;

namespace rhyme {
	/// <summary>
	/// One node of an effect description: a window of frames inside its parent's, a transform
	/// and a colour (static values or tracks keyed over the window), its objects and child nodes.
	/// </summary>
	public class zenderiaFXPlug {
		public string name;
		// Window in effect frames.
		public float start;
		public float frame_num;
		public Transform transform;
		// BaseColor times the colours down the node chain.
		public Color real_color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		// The colour changed this update (or it is the first update): layers rewrite vertex colours.
		public bool update_color;
		public zenderiaFXPlug[] children;
		public rymFXObject[] objects;

		// Filled by the reader. Rotations are radians; track keys are fractions of the window.
		internal Vector3 m_pos;
		internal Vector3 m_rot;
		internal Color m_color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		internal float[] m_pos_keys;
		internal Vector3[] m_pos_values;
		internal float[] m_rot_keys;
		internal Vector3[] m_rot_values;
		internal float[] m_scale_keys;
		internal Vector3[] m_scale_values;
		internal float[] m_color_keys;
		internal Color[] m_color_values;

		private zenderiaFX m_fx;
		private zenderiaFXPlug m_parent;
		private bool m_first_update;

		// The end is left out: an effect held on its end frame (m_plug_end_wait) stops emitting.
		public bool IsEnable(float cur_frame) {
			return start <= cur_frame && cur_frame < start + frame_num;
		}
		public void Init(zenderiaFX fx, zenderiaFXPlug parent, Transform parent_transform) {
			m_fx = fx;
			m_parent = parent;
			// Init runs again on Reset: the node keeps its GameObject.
			if (transform == null) {
				transform = new GameObject(name).transform;
				transform.parent = parent_transform;
			}
			// Objects read the transform and real_color in Init.
			Animate();
			m_first_update = true;
			for (int ii = 0; ii < objects.Length; ii++) {
				objects[ii].Attach(fx, this);
				objects[ii].Init();
			}
			for (int ii = 0; ii < children.Length; ii++) {
				children[ii].Init(fx, this, transform);
			}
		}
		public void Update(Camera camera, float elapsed_frame) {
			Animate();
			for (int ii = 0; ii < objects.Length; ii++) {
				objects[ii].Update(camera, elapsed_frame);
				objects[ii].Draw(camera);
			}
			for (int ii = 0; ii < children.Length; ii++) {
				children[ii].Update(camera, elapsed_frame);
			}
		}
		public bool IsActive() {
			for (int ii = 0; ii < objects.Length; ii++) {
				if (objects[ii].IsActive()) {
					return true;
				}
			}
			for (int ii = 0; ii < children.Length; ii++) {
				if (children[ii].IsActive()) {
					return true;
				}
			}
			return false;
		}
		public void OnLooped() {
			for (int ii = 0; ii < objects.Length; ii++) {
				objects[ii].OnLooped();
			}
			for (int ii = 0; ii < children.Length; ii++) {
				children[ii].OnLooped();
			}
		}
		public void OnDestroy() {
			for (int ii = 0; ii < objects.Length; ii++) {
				objects[ii].OnDestroy();
			}
			for (int ii = 0; ii < children.Length; ii++) {
				children[ii].OnDestroy();
			}
		}

		/// <summary>
		/// Sets the local transform and real_color for the effect's current frame; outside the
		/// window the tracks hold their first or last key.
		/// </summary>
		private void Animate() {
			float t = frame_num > 0.0f ? Mathf.Clamp01((m_fx.GetCurFrame() - start) / frame_num) : 0.0f;
			transform.localPosition = m_pos_keys != null ? Eval(m_pos_keys, m_pos_values, t) : m_pos;
			Vector3 rot = m_rot_keys != null ? Eval(m_rot_keys, m_rot_values, t) : m_rot;
			Quaternion q;
			zenderiaUtil.QuaternionZXY(out q, rot.z, rot.x, rot.y);
			transform.localRotation = q;
			transform.localScale = m_scale_keys != null ? Eval(m_scale_keys, m_scale_values, t) : Vector3.one;

			Color color = m_color;
			if (m_color_keys != null) {
				float f;
				int ii = Key(m_color_keys, t, out f);
				zenderiaUtil.ColorLerp(out color, ref m_color_values[ii], ref m_color_values[ii + 1], f);
			}
			color = (m_parent != null ? m_parent.real_color : m_fx.BaseColor) * color;
			update_color = m_first_update || !color.Equals(real_color);
			m_first_update = false;
			real_color = color;
		}
		private static Vector3 Eval(float[] keys, Vector3[] values, float t) {
			float f;
			int ii = Key(keys, t, out f);
			return Vector3.Lerp(values[ii], values[ii + 1], f);
		}
		/// <summary>
		/// The key pair around t (keys rise from 0 to 1) and how far t is between them, linearly.
		/// </summary>
		private static int Key(float[] keys, float t, out float f) {
			int ii = 0;
			while (ii + 2 < keys.Length && t >= keys[ii + 1]) {
				ii++;
			}
			float span = keys[ii + 1] - keys[ii];
			f = span > 0.0f ? Mathf.Clamp01((t - keys[ii]) / span) : 1.0f;
			return ii;
		}
	}
}
