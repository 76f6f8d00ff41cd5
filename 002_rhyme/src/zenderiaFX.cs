/*
 * Base MonoBehaviour for a timeline-driven effect: it advances a frame counter at 60 frames per
 * second of scaled time and updates an array of plugs once per camera. Start counts the effect and
 * runs InitFx. InitFx chooses binary or script setup through the IB/IS overrides. It then either
 * initializes the plugs at once or passes a ResourceLoadWork to a manager delegate and waits for
 * ResourceLoadComplete. Each LateUpdate first undoes whichever parent position, rotation or scale
 * the effect must not inherit, then calls UpdateFx to step, loop or end the timeline and update
 * the plugs for each camera.
 */
using UnityEngine;

using System.Collections.Generic;

namespace rhyme {
	public abstract class zenderiaFX : MonoBehaviour {
		public delegate void CallbackFunction(zenderiaFX fx);
		/// <summary>
		/// Any non-zero value, like a non-zero zenderiaFXManager.MasterStopFlags, makes UpdateFx
		/// advance zero frames, but the plugs are still updated.
		/// </summary>
		public int StopFlags;
		public int InvisibleFlags;
		/// <summary>
		/// Start delay in scaled seconds, not frames. It is consumed in UpdateFx before any frame
		/// counting begins.
		/// </summary>
		public float Wait;
		public float PlayRate = 1.0f;
		public bool AutoDelete;
		/// <summary>
		/// When set, a looping effect stops wrapping, runs on to m_end_frame and can then end.
		/// </summary>
		public bool LoopEnd;
		public Color BaseColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		public bool CameraCulling = true;
		public float ViewShift;
		public float DrawPrioViewShift = -0.0001f;
		/// <summary>
		/// Values above -1 override m_render_queue in GetRenderQueue. The default of -1 means no
		/// override.
		/// </summary>
		public int ChangeRenderQueue = -1;
		public bool UseRealTime;
		/// <summary>
		/// Per-effect camera list; when it is non-empty it takes priority over the manager's
		/// MasterCameras and the default camera search.
		/// </summary>
		public Camera[] Cameras;

		// プロジェクトをまたいで利用可能なスクリプト化のため
		// リプレース用。
		public string[] ReplaceShaderNames;
		/// <summary>
		/// Flat list of pairs, as for ReplaceShaderNames: an object name followed by the new
		/// texture name.
		/// </summary>
		public string[] ReplaceTextureNames;

		/// <summary>
		/// Inspector switch: UpdateFx clears it, restarts the timeline at frame 0 and reinitializes
		/// the plugs.
		/// </summary>
		public bool Reset;

		// バイナリデータ。
		public string BinaryName;
		public TextAsset BinaryData;
		// 場合により、複数描く場合があるので結果を返す。
		[HideInInspector]
		public Vector3 add_view_shift;
		[HideInInspector]
		public Vector3 draw_view_shift;
		protected zenderiaXorShift m_rand = new zenderiaXorShift();

		/// <summary>
		/// When true, InitFx tries binary setup first, falls back to script setup, and then clears
		/// this flag so the check runs only once.
		/// </summary>
		protected bool m_check_binary;
		protected bool m_script;
		/// <summary>
		/// Frames counted at 60 per scaled second. m_cur_frame is clamped to m_end_frame when a
		/// non-looping effect finishes.
		/// </summary>
		protected float m_end_frame;
		protected float m_cur_frame;
		/// <summary>
		/// Loop range. After wrapping, m_cur_frame is brought back into the range from
		/// m_loop_top_frame to m_loop_last_frame.
		/// </summary>
		protected float m_loop_top_frame;
		protected float m_loop_last_frame;
		protected bool m_loop;

		protected bool m_plug_end_wait;	// エフェクトスイッチがオフになるまで Play_End 返さない。
		protected bool m_play_end;		// Play_End 中。
		/// <summary>
		/// Offset of the culling sphere centre in the effect's local orientation. A zero vector
		/// means the transform position itself is used.
		/// </summary>
		protected Vector3 m_cull_pos;
		protected float m_cull_radius;
		protected bool m_cull;			// カリング中。
		protected zenderiaFXPlug[] m_plugs;	// プラグの配列。
		protected int m_render_queue = -1;

		protected List<zenderiaFX> m_fx_list;
		/// <summary>
		/// True until the parent-relative initial transform has been captured by UpdateExtendInfo.
		/// </summary>
		protected bool m_update_extend_info = true;
		/// <summary>
		/// Each m_extend_ flag set to false makes LateUpdate cancel that part of the parent's
		/// transform.
		/// </summary>
		protected bool m_extend_pos = true;
		protected bool m_extend_rot = true;
		protected bool m_extend_scale = true;
		/// <summary>
		/// When m_extend_pos is set, this is the offset from the parent's position; otherwise it is
		/// the world position.
		/// </summary>
		protected Vector3 m_init_pos;
		protected Quaternion m_init_rot;
		protected Vector3 m_init_scale;

		/// <summary>
		/// Last realtimeSinceStartup sample; zero means no sample has been taken yet.
		/// </summary>
		private float m_real_time;

		/// <summary>
		/// Non-null while resources are being loaded; LateUpdate skips all work during that time.
		/// </summary>
		private ResourceLoadWork m_res_load_work;

		/// <summary>
		/// Handed to zenderiaFXManager.ResourceLoadDelegate; textures is sized to the texture name
		/// count, or left null when there are no names.
		/// </summary>
		public class ResourceLoadWork {
			public zenderiaFX fx;
			public Texture[] textures;
			public object user_data;
		}
		public ResourceLoadWork GetResourceLoadWork() {
			return m_res_load_work;
		}
		// ロード中は true
		public bool IsLoading() {
			return m_res_load_work != null;
		}
		// リソースロードが完了したときに呼ぶこと。
		public void ResourceLoadComplete() {
			// evrなどのリソースが読み込まれた。
			if (m_res_load_work != null) {
				// Plugs are initialized only once the resources are in place; a second call finds
				// the work already null and does nothing.
				InitPlugs();
				m_res_load_work.fx = null;
				m_res_load_work = null;
			}
		}

		public virtual string[] GetObjectNames() {
			return null;
		}
		public virtual string[] GetShaderNames() {
			return null;
		}
		public virtual string[] GetTextureNames() {
			return null;
		}
		public virtual uint GetStamp() {
			return 0;
		}
		public virtual string GetName() {
			return "";
		}

		public bool IsEnd() {
			return m_play_end;
		}
		public float GetEndFrame() {
			return m_end_frame;
		}
		public float GetCurFrame() {
			return m_cur_frame;
		}
		public bool IsLoop() {
			return m_loop;
		}
		public bool IsCull() {
			return m_cull;
		}
		public zenderiaXorShift GetRand() {
			return m_rand;
		}
		public virtual zenderiaFXSoundInfo[] GetSoundInfos() {
			return null;
		}

		public void DestroyImmediate() {
			GameObject.DestroyImmediate(gameObject);
		}
		/// <summary>
		/// QueryDestroyFxDelegate can veto destruction by returning false, in which case the
		/// GameObject stays alive.
		/// </summary>
		public void Destroy() {
			if (zenderiaFXManager.QueryDestroyFxDelegate != null) {
				if (!zenderiaFXManager.QueryDestroyFxDelegate(this)) {
					return;
				}
			}
			DestroyImmediate();
		}
		/// <summary>
		/// The effect belongs to at most one list: it leaves its previous list first, and passing
		/// null only removes it.
		/// </summary>
		public void AddList(List<zenderiaFX> list) {
			RemoveList();
			m_fx_list = list;
			if (list != null) {
				list.Add(this);
			}
		}
		public void RemoveList() {
			if (m_fx_list != null) {
				m_fx_list.Remove(this);
				m_fx_list = null;
			}
		}
		public int GetRenderQueue() {
			if (ChangeRenderQueue > -1) {
				return ChangeRenderQueue;
			} else {
				return m_render_queue;
			}
		}

		/// <summary>
		/// Reads transform.parent when m_extend_pos is set, so it is called only once a parent
		/// exists. Setting m_update_extend_info to false makes LateUpdate start enforcing the
		/// captured values.
		/// </summary>
		public void UpdateExtendInfo() {
			if (m_extend_pos) {
				m_init_pos = transform.position - transform.parent.transform.position;
			} else {
				m_init_pos = transform.position;
			}
			if (m_extend_rot) {
				m_init_rot = transform.rotation;
			} else {
				m_init_rot = Quaternion.identity;
			}
			m_init_scale = transform.localScale;
			m_update_extend_info = false;
		}
		public void SetShaderName(string object_name, string new_shader_name) {
			SetResName(GetObjectNames(), GetShaderNames(), object_name, new_shader_name);
		}
		public void SetTextureName(string object_name, string new_texture_name) {
			SetResName(GetObjectNames(), GetTextureNames(), object_name, new_texture_name);
		}
		/// <summary>
		/// object_names and res_names are parallel arrays; every index whose object name matches is
		/// replaced, so duplicate names all receive the new value.
		/// </summary>
		private void SetResName(string[] object_names, string[] res_names, string object_name, string new_res_name) {
			if (object_names == null) {
				return;
			}
			if (res_names == null) {
				return;
			}
			int num = object_names.Length;
			for (int ii = 0; ii < num; ii++) {
				if (object_names[ii].Equals(object_name)) {
					res_names[ii] = new_res_name;
				}
			}
		}
		/// <summary>
		/// Used for the end-wait rule: the effect cannot finish while any plug is still active.
		/// </summary>
		private bool IsActive() {
			if (m_plugs == null) {
				return false;
			}
			int num = m_plugs.Length;
			for (int ii = 0;ii < num; ii++) {
				if (m_plugs[ii].IsActive()) {
					return true;
				}
			}
			return false;
		}
		private void InitPlugs() {
			if (m_plugs == null) {
				return;
			}
			int num = m_plugs.Length;
			for (int ii = 0; ii < num; ii++) {
				m_plugs[ii].Init(this, null, transform);
			}
		}
		/// <summary>
		/// Culling only sets m_cull; every plug is still updated, and each plug decides what to do
		/// with the flag.
		/// </summary>
		protected void UpdatePlugs(Camera camera, float elapsed_frame) {
			if (m_plugs == null) {
				return;
			}
			var pos = transform.position;
			m_cull = false;
			if (CameraCulling) {
				Vector3 cull_pos;
				if (m_cull_pos.x != 0 || m_cull_pos.y != 0 || m_cull_pos.z != 0) {
					cull_pos = (transform.rotation * m_cull_pos) + pos;
				} else {
					cull_pos = pos;
				}
				// The effect counts as culled when its sphere lies entirely behind any one of the
				// six frustum planes by more than m_cull_radius.
				var cull_planes = GeometryUtility.CalculateFrustumPlanes(camera);
				for (int ii = 0; ii < 6; ii++) {
					if (cull_planes[ii].GetDistanceToPoint(cull_pos) < -m_cull_radius) {
						m_cull = true;
						break;
					}
				}
			}
			Vector3 view_dir;
			// Perspective cameras use the direction from the camera to the effect; orthographic
			// cameras share the camera's forward axis.
			if (!camera.isOrthoGraphic) {
				view_dir = pos - camera.transform.position;
				view_dir.Normalize();
			} else {
				view_dir = camera.transform.forward;
			}
			// 非表示にすると独自の処理をするかもしれないので計算。
			if (ViewShift != 0.0f) {
				draw_view_shift = view_dir * ViewShift;
			} else {
				draw_view_shift = Vector3.zero;
			}
			if (DrawPrioViewShift != 0.0f) {
				add_view_shift = view_dir * DrawPrioViewShift;
			} else {
				add_view_shift = Vector3.zero;
			}
			// Camera info is static state on zenderiaFXObject, so it is set only around the plug
			// updates and cleared afterwards.
			zenderiaFXObject.SetCamInfo(camera);
			int num = m_plugs.Length;
			for (int ii = 0; ii < num; ii++) {
				m_plugs[ii].Update(camera, elapsed_frame);
			}
			zenderiaFXObject.SetCamInfo(null);

		}
		protected void ReplaceResNames() {
			if (ReplaceShaderNames != null) {
				// Masking with ~1 drops an odd trailing entry; for example, a length of 5 gives
				// pairs (0,1) and (2,3).
				for (uint ii = 0, len = (uint)(ReplaceShaderNames.Length & ~1); ii < len; ii+=2) {
					SetShaderName(ReplaceShaderNames[ii], ReplaceShaderNames[ii + 1]);
				}
			}
			if (ReplaceTextureNames != null) {
				for (uint ii = 0, len = (uint)(ReplaceTextureNames.Length & ~1); ii < len; ii+=2) {
					SetTextureName(ReplaceTextureNames[ii], ReplaceTextureNames[ii + 1]);
				}
			}
		}
		/// <summary>
		/// Binary setup is tried when m_check_binary or a non-script mode is set. With no
		/// BinaryData and no BinaryName, the name defaults to the eelBinary path built from
		/// GetName.
		/// </summary>
		private void InitFx() {
			zenderiaSinCos.Init();
			if (m_check_binary) {
				// バイナリとスクリプトの整合性をチェック。
				if (BinaryData == null && string.IsNullOrEmpty(BinaryName)) {
					BinaryName = "eelBinary/bin_" + GetName();
				}
				if (IB()) {
					if (Debug.isDebugBuild) {
						zenderiaFXManager.Log("zenderiaFX:CheckedStamp:Run:Binary:" + this.ToString() + ":" + BinaryName);
					}
					m_script = false;
				} else {
					BinaryName = "";
					BinaryData = null;
					m_script = true;
					IS();
					if (Debug.isDebugBuild) {
						zenderiaFXManager.Log("zenderiaFX:CheckedStamp:Run:Script:" + this.ToString());
					}
				}
				// The chosen mode is kept in m_script, so later calls, such as the
				// re-initialization done in UpdateFx, skip the check.
				m_check_binary = false;
			} else if (!m_script) {
				if (BinaryData == null && string.IsNullOrEmpty(BinaryName)) {
					BinaryName = "eelBinary/bin_" + GetName();
				}
				if (IB()) {
					if (Debug.isDebugBuild) { 
						zenderiaFXManager.Log("zenderiaFX:Run:Binary:" + this.ToString() + ":" + BinaryName);
					}
				} else {
					if (Debug.isDebugBuild) {
						zenderiaFXManager.Log("zenderiaFX:Run:Binary:" + this.ToString() + ":" + BinaryName + ":Error");
					}
				}
			} else {
				IS();
				if (Debug.isDebugBuild) { 
					zenderiaFXManager.Log("zenderiaFX:Run:Script:" + this.ToString());
				}
			}
			if (zenderiaFXManager.ResourceLoadDelegate == null) {
				InitPlugs();
			} else {
				// Plug initialization is deferred: the effect waits until ResourceLoadComplete is
				// called.
				m_res_load_work = new ResourceLoadWork() { fx = this };
				if (GetTextureNames() != null && GetTextureNames().Length > 0) {
					m_res_load_work.textures = new Texture[GetTextureNames().Length];
				}
				zenderiaFXManager.ResourceLoadDelegate(m_res_load_work);
			}
		}
		// InitBinary:簡単に改造並行して作れはいいなで、デフォルトの派生クラスを用意。
		protected virtual bool IB() {
			ReplaceResNames();
			if (zenderiaFXManager.InitFxDelegate != null) {
				zenderiaFXManager.InitFxDelegate(this, true);
			}
			// The base version always reports success, so with the default IB the script fallback
			// in InitFx is never taken.
			return true;
		}
		// InitImpliment
		protected virtual void IS() {
			ReplaceResNames();
			if (zenderiaFXManager.InitFxDelegate != null) {
				zenderiaFXManager.InitFxDelegate(this, false);
			}
		}

		private void Start()
		{
			// Paired with the decrement in OnDestroy.
			++zenderiaFXManager.FxNum;
			InitFx();
			// When all three parts are inherited there is nothing to cancel, so no parent
			// information is captured.
			if (m_extend_pos && m_extend_rot && m_extend_scale) {
				m_update_extend_info = false;
				return;
			}
			if (transform.parent != null) {
				UpdateExtendInfo();
			}
		}
		private void OnDestroy() {
			if (zenderiaFXManager.DestroyFxDelegate != null) {
				zenderiaFXManager.DestroyFxDelegate(this);
			}
			if (m_res_load_work != null) {
				// Detaches the effect from a load that is still pending, so the work object no
				// longer refers to the destroyed effect.
				m_res_load_work.fx = null;
				m_res_load_work = null;
			}

			if (m_plugs != null) {
				int num = m_plugs.Length;
				for (int ii = 0; ii < num; ii++) {
					m_plugs[ii].OnDestroy();
				}
			}
			RemoveList();
			--zenderiaFXManager.FxNum;
		}
		private void LateUpdate() {
			// ロード中は何もできない。
			if (m_res_load_work != null) {
				return;
			}
			// 親の情報を取得。
			if (m_update_extend_info && transform.parent != null) {
				UpdateExtendInfo();
			}

			if (!m_update_extend_info) {

				// Without inherited position, the world position is pinned to the captured one;
				// the rotation is pinned as well when it is not inherited.
				if (!m_extend_pos) {
					if (!transform.position.Equals(m_init_pos)) {
						transform.position = m_init_pos;
					}
					if (!m_extend_rot && !transform.rotation.Equals(m_init_rot)) {
						transform.rotation = m_init_rot;
					}
				} else if (!m_extend_rot) {
					// Inherited position with fixed rotation: the rotation is restored and the
					// position is rebuilt from the parent position plus the initial offset, scaled
					// per axis by the parent's lossy scale when scale is inherited.
					if (!transform.rotation.Equals(m_init_rot)) {
						transform.rotation = m_init_rot;
						if (!m_extend_scale) {
							transform.position = transform.parent.transform.position + m_init_pos;
						} else {
							var parent_scale = transform.parent.transform.lossyScale;
							transform.position = transform.parent.transform.position + new Vector3(m_init_pos.x * parent_scale.x, m_init_pos.y * parent_scale.y, m_init_pos.z * parent_scale.z);
						}
					}
				}
				if (!m_extend_scale) {
					var parent_scale = transform.parent.transform.lossyScale;
					if (parent_scale.x != 1.0f || parent_scale.y != 1.0f || parent_scale.z != 1.0f || !transform.localScale.Equals(m_init_scale)) {
						// 親の拡大率で割って、相殺して初期状態を保つ。
						parent_scale.x = (parent_scale.x != 0.0f? m_init_scale.x/parent_scale.x : 1.0f);
						parent_scale.y = (parent_scale.y != 0.0f? m_init_scale.y/parent_scale.y : 1.0f);
						parent_scale.z = (parent_scale.z != 0.0f? m_init_scale.z/parent_scale.z : 1.0f);
						transform.localScale = parent_scale;
						// 親の拡大率が初期化されるので、位置も変えなくてはいけない。
						if (m_extend_pos && m_extend_rot) {
							transform.position = transform.parent.transform.rotation * m_init_pos + transform.parent.transform.position;
						}
					}
				}
			}

			float delta_time = 0.0f;
			if (!UseRealTime) {
				delta_time = Time.deltaTime;
			} else {
				float time = Time.realtimeSinceStartup;
				// The first real-time sample only sets the baseline, so the first update is
				// skipped rather than receiving a huge delta.
				if (m_real_time == 0.0f) {
					m_real_time = time;
					delta_time = 0.0f;
				} else {
					delta_time = time - m_real_time;
				}
				m_real_time = time;
			}
			if (delta_time > 0.0f) {
				UpdateFx(delta_time, null, false);
			}
		}

		/// <summary>
		/// Cameras are chosen in this order: only_camera, then Cameras, then MasterCameras, and
		/// finally TargetCamera or Camera.main. A camera found on the effect's own transform or an
		/// ancestor overrides the last fallback.
		/// </summary>
		public void UpdateFx(float delta_time, Camera only_camera, bool force_loop) {

			// inspectorからの操作に備える。
			if (m_plugs == null) {
				// A null plug array, for example after an inspector change, triggers a rebuild:
				// child objects are deleted and the effect is set up again.
				zenderiaUtil.DeleteChildren(gameObject);
				InitFx();
			}
			if (Reset) {
				Reset = false;
				LoopEnd = false;
				m_play_end = false;
				InitPlugs();
				m_cur_frame = 0.0f;
			}
			
		
			float new_frame;
			if (StopFlags == 0 && zenderiaFXManager.MasterStopFlags == 0) {
				new_frame = delta_time * PlayRate * zenderiaFXManager.MasterPlayRate;
				// While Wait is non-zero the frame is spent on the delay and the timeline does not
				// move, even on the call that brings Wait to zero.
				if (Wait != 0.0f) {
					Wait -= new_frame;
					if (Wait <= 0.0f) {
						Wait = 0.0f;
					}
					return;
				}
				// Converts scaled seconds to 60 fps frames; for example, a delta of 1/60 s with
				// both rates at 1 advances one frame.
				new_frame *= 60.0f;
			} else {
				new_frame = 0.0f;
			}
			m_cur_frame += new_frame;

			if (force_loop || (m_loop && !LoopEnd)) {
				if (m_cur_frame > m_loop_last_frame) {
					// Example: with last 100, top 20 and cur 105, the first step gives 5, the loop
					// length is 80, 5 stays 5, and adding top gives 25.
					m_cur_frame -= m_loop_last_frame * (int)(m_cur_frame/m_loop_last_frame);
					if (m_loop_top_frame > 0.0f) {
						float loop_frame = m_loop_last_frame - m_loop_top_frame;
						if (loop_frame > 0.0f) {
							m_cur_frame -= loop_frame * (int)(m_cur_frame/loop_frame);
						} else {
							m_cur_frame = 0.0f;
						}
						m_cur_frame += m_loop_top_frame;
					}
					if (m_plugs != null) {
						int num = m_plugs.Length;
						for (int ii = 0; ii < num; ii++) {
							m_plugs[ii].OnLooped();
						}
					}
				}
			} else if (m_cur_frame >= m_end_frame) {
				m_cur_frame = m_end_frame;
				// With end-wait set, the effect stays at its last frame until every plug reports
				// itself inactive.
				if (!m_plug_end_wait || !IsActive()) {
					m_play_end = true;
					if (AutoDelete) {
						Destroy();
						return;
					}
				}
			}
			if (only_camera != null) {
				UpdatePlugs(only_camera, new_frame);
			} else if (Cameras == null || Cameras.Length == 0) {
				if (zenderiaFXManager.MasterCameras == null || zenderiaFXManager.MasterCameras.Length == 0) {
					Camera camera = zenderiaFXManager.TargetCamera;
					if (camera == null) {
						camera = Camera.main;
					}
					// Searches from the effect itself upward and stops at the nearest transform
					// with a camera.
					for (Transform parent = transform; parent != null; parent = parent.parent) {
						if (parent.camera != null) {
							camera = parent.camera;
							break;
						}
					}
					if (camera != null) {
						UpdatePlugs(camera, new_frame);
					}
				} else {
					foreach (var camera in zenderiaFXManager.MasterCameras) {
						if (camera != null) {
							UpdatePlugs(camera, new_frame);
							// Only the first non-null camera receives the elapsed frames; the rest
							// get zero, so plug time is not advanced once per camera.
							new_frame = 0.0f;
						}
					}
				}
			} else {
				foreach (var camera in Cameras) {
					if (camera != null) {
						UpdatePlugs(camera, new_frame);
						new_frame = 0.0f;
					}
				}
			}
		}



		// Gizmos用
		public static CallbackFunction OnDrawGizmosDelegate;
		/// <summary>
		/// Editor hooks: each matching Unity message is forwarded to its static delegate when one
		/// is set.
		/// </summary>
		public static CallbackFunction OnEnableDelegate;
		public static CallbackFunction OnDisableDelegate;
		public static CallbackFunction OnEditorUpdateDelegate;

		private void OnDrawGizmos() {
			if (OnDrawGizmosDelegate != null) {
				OnDrawGizmosDelegate(this);
			}
		}
		private void OnEnable() {
			if (OnEnableDelegate != null) {
				OnEnableDelegate(this);
			}
		}
		private void OnDisable() {
			if (OnDisableDelegate != null) {
				OnDisableDelegate(this);
			}
		}
		public void OnEditorUpdate() {
			if (OnEditorUpdateDelegate != null) {
				OnEditorUpdateDelegate(this);
			}
		}

	}
}
