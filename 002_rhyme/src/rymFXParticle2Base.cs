using UnityEngine;

using System.Collections.Generic;

namespace rhyme {
	/// <summary>
	/// Base of the particle layers. A layer keeps its particles as quads of 4 vertices in m_verts
	/// (LB, RB, LT, RT = pos-right-up, pos+right-up, pos-right+up, pos+right+up), relative to the
	/// emitter position; Draw draws the mesh there with the material of its object index.
	/// A layer class that overrides neither Init nor Update is the default layer: one quad on the
	/// plug's node while the plug is enabled.
	/// </summary>
	public class rymFXParticle2Base : rymFXObject {
		// Free-slot sentinel of some layers.
		public const float INVALID_FRAME = float.MaxValue;

		/// <summary>
		/// Built per frame by a parent layer and handed to P2ChildObject_Script_Proc: the state of
		/// one parent particle that its children follow.
		/// </summary>
		public struct P2ChildObject_Script_ChildProcInfo {
			public float elapsed_frame;
			public rymFXObject[] samples;
			public float life;
			public Vector3 pos;
			public Quaternion rot;
			public Vector3 scale;
			public Color color;

			public P2ChildObject_Script_ChildProcInfo(float elapsed_frame, rymFXObject[] child_samples) {
				this.elapsed_frame = elapsed_frame;
				samples = child_samples;
				life = 0.0f;
				pos = Vector3.zero;
				rot = Quaternion.identity;
				scale = Vector3.one;
				color = Color.white;
			}
		}
		/// <summary>
		/// A child instance's view of its parent particle; end is the parent particle's life.
		/// </summary>
		public class P2ChildPlug {
			public float end;
			public Vector3 pos;
			public Quaternion rot = Quaternion.identity;
			public Vector3 scale = Vector3.one;
			public Color color = Color.white;
		}
		/// <summary>
		/// root: the parent layer; sample: the object that owns the mesh its instances share.
		/// </summary>
		public class P2ChildWork {
			public rymFXObject root;
			public rymFXObject sample;
		}

		// Default layer: full width and height of the quad, and its uv rectangle.
		public Vector2 m_size = new Vector2(1, 1);
		public Vector2 m_uv0 = new Vector2(0, 0);
		public Vector2 m_uv1 = new Vector2(1, 1);

		// Live particles; only the layer changes it.
		public uint m_active_num;

		protected uint m_object_index;
		protected zenderiaXorShift m_rand;
		protected uint m_max_ptcl_num;
		protected float m_emit_frame;
		protected int m_emit_count;
		protected int m_find_x;
		protected int m_find_y;
		protected bool m_update_color;
		protected bool m_looped;
		protected bool m_is_skip_calc_now;

		// P2 child system.
		protected rymFXObject[] m_child_samples;
		protected rymFXObjectBase[] m_child_objs;	// children whose parent particle died, still finishing
		protected P2ChildPlug m_p2child_plug = new P2ChildPlug();
		protected P2ChildWork m_p2child_work = new P2ChildWork();
		protected float m_fx_cur_frame;				// child instance: frames its parent particle has lived

		protected Material m_material;
		private Vector2[] m_init_uvs;
		private Color m_init_color;
		private List<rymFXParticle2Base> m_instances = new List<rymFXParticle2Base>();	// sample: live instances
		private bool m_default_layer;
		private rymFXObjectBase[] m_default_children;

		/// <summary>
		/// object_index: the index in the effect's object table, which picks shader and texture.
		/// </summary>
		protected rymFXParticle2Base(uint object_index) {
			m_object_index = object_index;
		}

		public override void Attach(zenderiaFX fx, zenderiaFXPlug plug) {
			base.Attach(fx, plug);
			m_rand = fx.GetRand();
			ResetEmitState();
			m_looped = false;
			SetupMaterial();
		}
		private void ResetEmitState() {
			m_emit_frame = 0.0f;
			m_emit_count = 0;
			m_find_x = 0;
			m_find_y = 0;
			m_active_num = 0;
			m_update_color = false;
			m_is_skip_calc_now = false;
		}
		/// <summary>
		/// Shader and texture of the object index; a texture handed in by the effect's
		/// ResourceLoadDelegate wins over loading it by name.
		/// </summary>
		private void SetupMaterial() {
			if (m_material != null) {
				Object.Destroy(m_material);
			}
			string shader_name = PickName(m_fx.GetShaderNames());
			string texture_name = PickName(m_fx.GetTextureNames());
			Texture texture = null;
			var work = m_fx.GetResourceLoadWork();
			if (work != null && work.textures != null && m_object_index < work.textures.Length) {
				texture = work.textures[m_object_index];
			}
			if (texture == null && !string.IsNullOrEmpty(texture_name)) {
				texture = Resources.Load(texture_name) as Texture;
			}
			m_material = new Material(Shader.Find(shader_name ?? ""));
			m_material.mainTexture = texture;
			if (m_fx.GetRenderQueue() >= 0) {
				m_material.renderQueue = m_fx.GetRenderQueue();
			}
		}
		private string PickName(string[] names) {
			if (names == null || m_object_index >= names.Length) {
				return null;
			}
			return names[m_object_index];
		}

		#region default layer
		// m_uv0..m_uv1 as the 4 uvs of a quad.
		private Vector2[] UvRect() {
			return new Vector2[] {
				new Vector2(m_uv0.x, m_uv0.y), new Vector2(m_uv1.x, m_uv0.y),
				new Vector2(m_uv0.x, m_uv1.y), new Vector2(m_uv1.x, m_uv1.y) };
		}
		public override void Init() {
			m_default_layer = true;
			m_max_ptcl_num = 1;
			InitMesh(1, m_plug.real_color, UvRect());
			if (m_child_samples != null && m_child_samples.Length > 0) {
				m_default_children = new rymFXObjectBase[m_child_samples.Length];
				InitSamples();
			}
		}
		public override void Update(Camera camera, float elapsed_frame) {
			bool samples = m_default_children != null;
			if (samples) {
				UpdateSamples();
				P2ChildObject_Script_Proc(m_child_objs, elapsed_frame);
			}
			float cur_frame = m_fx.GetCurFrame();
			if (m_plug.IsEnable(cur_frame)) {
				Vector3 pos, scale, w0, w1, w2, right, up;
				Quaternion rot;
				rymMatrix3x3 rot_mtx;
				GetTRS(out pos, out rot, out scale, out rot_mtx, out w0, out w1, out w2);
				Rot2Vec(out right, out up, ref rot);
				right *= m_size.x * 0.5f * scale.x;
				up *= m_size.y * 0.5f * scale.y;
				Vector3 center = Vector3.zero;
				SetVtxPos(0, ref center, ref right, ref up);
				Color color = m_plug.real_color;
				SetVtxColor(m_colors, 0, ref color);
				m_update_color = true;
				m_active_num = 1;
				if (samples) {
					// The children follow the quad; its life is the plug's window.
					var info = new P2ChildObject_Script_ChildProcInfo(elapsed_frame, m_child_samples);
					info.life = m_plug.frame_num;
					info.pos = pos;
					info.rot = rot;
					info.scale = scale;
					info.color = color;
					float t = m_plug.frame_num > 0.0f ? (cur_frame - m_plug.start) / m_plug.frame_num : 1.0f;
					P2ChildObject_Script_Proc(ref info, m_default_children, t);
				}
			} else if (m_active_num != 0) {
				ClearVtx(0);
				m_active_num = 0;
				if (samples) {
					FreeChild(m_default_children);
				}
			}
			m_mesh.vertices = m_verts;
		}
		/// <summary>
		/// As a child sample: one quad per instance, on its parent particle.
		/// </summary>
		public override void CSI(int num) {
			m_max_ptcl_num = 1;
			InitMesh(num, Color.white, UvRect());
		}
		public override rymFXObject CI(float ptcl_life) {
			return P2ChildObject_Script_Instantiate_Init(new DefaultChild(), ptcl_life);
		}
		/// <summary>
		/// Instance of a default child sample: alive while its parent particle is; the quad has
		/// the particle's rotation, scale and colour and the sample's size and uv rectangle.
		/// </summary>
		private class DefaultChild : rymFXParticle2Base {
			public DefaultChild() : base(0) {
			}
			public override void Init() {
			}
			public override void Update(Camera camera, float elapsed_frame) {
				m_active_num = m_fx_cur_frame <= m_p2child_plug.end ? 1u : 0u;
			}
			public override void CA() {
				if (m_active_num == 0) {
					return;
				}
				Vector3 pos, origin, scale, w0, w1, w2, right, up;
				Quaternion rot;
				rymMatrix3x3 rot_mtx;
				GetTRS_C_ExendScale(out pos, out origin, out rot, out scale, out rot_mtx, out w0, out w1, out w2);
				var sample = (rymFXParticle2Base)m_p2child_work.sample;
				Rot2Vec(out right, out up, ref rot);
				right *= sample.m_size.x * 0.5f * scale.x;
				up *= sample.m_size.y * 0.5f * scale.y;
				pos -= origin;
				Vector2[] uvs = sample.m_uvs;
				Color[] colors = sample.m_colors;
				int idx = sample.m_child_pi;
				SetVtxPos_C(idx, ref pos, ref right, ref up, ref uvs, ref colors);
				SetVtxUV(uvs, idx, ref sample.m_uv0, ref sample.m_uv1);
				SetVtxColor(colors, idx, ref m_p2child_plug.color);
				sample.m_child_pi = idx + 4;
			}
		}
		#endregion

		/// <summary>
		/// Uploads the colours when the layer or the plug asked for it, then draws the mesh at the
		/// emitter position (the vertices already carry rotation and scale).
		/// </summary>
		public override void Draw(Camera camera) {
			if (m_mesh == null) {
				return;
			}
			if (m_update_color || (m_plug != null && m_plug.update_color)) {
				m_mesh.colors = m_colors;
				m_update_color = false;
			}
			if (!GetNoDrawForChildFlag()) {
				DrawMeshAt(m_plug.transform.position, camera);
			}
			if (m_default_layer && m_default_children != null) {
				DrawSamples();
			}
		}
		/// <summary>
		/// fx view shifts: ViewShift as given, and the draw-priority shift once per object index so
		/// later objects sort in front.
		/// </summary>
		private void DrawMeshAt(Vector3 pos, Camera camera) {
			if (m_fx.InvisibleFlags != 0 || m_fx.IsCull()) {
				return;
			}
			pos += m_fx.draw_view_shift + m_fx.add_view_shift * m_object_index;
			Graphics.DrawMesh(m_mesh, Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one), m_material, 0, camera);
		}
		public override bool IsActive() {
			if (m_active_num > 0) {
				return true;
			}
			if (m_child_objs != null) {
				foreach (var child in m_child_objs) {
					if (child != null) {
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Ends the warm-up skip and lets capped layers emit again in the next loop.
		/// </summary>
		public override void OnLooped() {
			m_looped = true;
			m_emit_count = 0;
		}
		public override void OnDestroy() {
			if (m_mesh != null) {
				Object.Destroy(m_mesh);
				m_mesh = null;
			}
			if (m_material != null) {
				Object.Destroy(m_material);
				m_material = null;
			}
			if (m_child_samples != null) {
				foreach (var sample in m_child_samples) {
					if (sample != null && sample != this) {
						sample.OnDestroy();
					}
				}
			}
		}

		#region mesh
		/// <summary>
		/// ptcl_num quads, all collapsed to the origin; every quad gets uvs (LB, RB, LT, RT) and
		/// color until the layer rewrites them.
		/// </summary>
		protected void InitMesh(int ptcl_num, Color color, params Vector2[] uvs) {
			m_init_uvs = new Vector2[4];
			if (uvs != null) {
				for (int ii = 0; ii < 4 && ii < uvs.Length; ii++) {
					m_init_uvs[ii] = uvs[ii];
				}
			}
			m_init_color = color;
			m_verts = new Vector3[ptcl_num * 4];
			m_uvs = new Vector2[ptcl_num * 4];
			m_colors = new Color[ptcl_num * 4];
			FillDefaults(0);
			if (m_mesh == null) {
				m_mesh = new Mesh();
				m_mesh.MarkDynamic();
			}
			SetMeshArrays();
		}
		protected void InitMesh(int ptcl_num, Color color, Vector2 left_bottom, Vector2 right_bottom, Vector2 right_top, Vector2 left_top) {
			InitMesh(ptcl_num, color, new Vector2[] { left_bottom, right_bottom, left_top, right_top });
		}
		private void FillDefaults(int vtx_top) {
			for (int ii = vtx_top; ii < m_verts.Length; ii++) {
				m_verts[ii] = Vector3.zero;
				m_uvs[ii] = m_init_uvs[ii & 3];
				m_colors[ii] = m_init_color;
			}
		}
		private void SetMeshArrays() {
			int quads = m_verts.Length / 4;
			var triangles = new int[quads * 6];
			for (int qq = 0; qq < quads; qq++) {
				int v = qq * 4;
				int t = qq * 6;
				triangles[t + 0] = v + 0;
				triangles[t + 1] = v + 2;
				triangles[t + 2] = v + 1;
				triangles[t + 3] = v + 1;
				triangles[t + 4] = v + 2;
				triangles[t + 5] = v + 3;
			}
			m_mesh.Clear();
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
			m_mesh.colors = m_colors;
			m_mesh.triangles = triangles;
		}
		/// <summary>
		/// Sample mesh too small for the packed children (children of dead particles still
		/// finishing): at least double it.
		/// </summary>
		private void GrowMesh(int vtx_num) {
			int old = m_verts.Length;
			int size = System.Math.Max((vtx_num + 3) & ~3, old * 2);
			System.Array.Resize(ref m_verts, size);
			System.Array.Resize(ref m_uvs, size);
			System.Array.Resize(ref m_colors, size);
			FillDefaults(old);
			SetMeshArrays();
		}
		/// <summary>
		/// Collapses the quad to a point, so it draws nothing; uvs and colours stay.
		/// </summary>
		protected void ClearVtx(int idx) {
			m_verts[idx] = Vector3.zero;
			m_verts[idx + 1] = Vector3.zero;
			m_verts[idx + 2] = Vector3.zero;
			m_verts[idx + 3] = Vector3.zero;
		}
		private static void SetQuad(Vector3[] verts, int idx, ref Vector3 pos, ref Vector3 right, ref Vector3 up) {
			verts[idx].x = pos.x - right.x - up.x;
			verts[idx].y = pos.y - right.y - up.y;
			verts[idx].z = pos.z - right.z - up.z;
			verts[idx + 1].x = pos.x + right.x - up.x;
			verts[idx + 1].y = pos.y + right.y - up.y;
			verts[idx + 1].z = pos.z + right.z - up.z;
			verts[idx + 2].x = pos.x - right.x + up.x;
			verts[idx + 2].y = pos.y - right.y + up.y;
			verts[idx + 2].z = pos.z - right.z + up.z;
			verts[idx + 3].x = pos.x + right.x + up.x;
			verts[idx + 3].y = pos.y + right.y + up.y;
			verts[idx + 3].z = pos.z + right.z + up.z;
		}
		/// <summary>
		/// pos: quad centre relative to the emitter; right, up: half extents. Arguments are not
		/// changed.
		/// </summary>
		public void SetVtxPos(int idx, ref Vector3 pos, ref Vector3 right, ref Vector3 up) {
			SetQuad(m_verts, idx, ref pos, ref right, ref up);
		}
		/// <summary>
		/// Child instance: writes the quad into its sample's shared mesh (pos relative to the
		/// GetTRS_C origin); uvs and colors follow the sample's arrays when they grow.
		/// </summary>
		protected void SetVtxPos_C(int idx, ref Vector3 pos, ref Vector3 right, ref Vector3 up, ref Vector2[] uvs, ref Color[] colors) {
			var sample = (rymFXParticle2Base)m_p2child_work.sample;
			if (idx + 4 > sample.m_verts.Length) {
				sample.GrowMesh(idx + 4);
				uvs = sample.m_uvs;
				colors = sample.m_colors;
			}
			SetQuad(sample.m_verts, idx, ref pos, ref right, ref up);
		}
		/// <summary>
		/// uv rectangle with corner uv0 on LB and uv1 on RT.
		/// </summary>
		protected static void SetVtxUV(Vector2[] uvs, int idx, ref Vector2 uv0, ref Vector2 uv1) {
			uvs[idx].x = uv0.x;
			uvs[idx].y = uv0.y;
			uvs[idx + 1].x = uv1.x;
			uvs[idx + 1].y = uv0.y;
			uvs[idx + 2].x = uv0.x;
			uvs[idx + 2].y = uv1.y;
			uvs[idx + 3].x = uv1.x;
			uvs[idx + 3].y = uv1.y;
		}
		/// <summary>
		/// SetVtxUV, then the four uvs turned by rot radians about the rectangle's centre.
		/// </summary>
		protected static void SetVtxUVRot(Vector2[] uvs, int idx, float rot, ref Vector2 uv0, ref Vector2 uv1) {
			SetVtxUV(uvs, idx, ref uv0, ref uv1);
			float s = Mathf.Sin(rot);
			float c = Mathf.Cos(rot);
			float cx = (uv0.x + uv1.x) * 0.5f;
			float cy = (uv0.y + uv1.y) * 0.5f;
			for (int ii = idx; ii < idx + 4; ii++) {
				float x = uvs[ii].x - cx;
				float y = uvs[ii].y - cy;
				uvs[ii].x = cx + x * c - y * s;
				uvs[ii].y = cy + x * s + y * c;
			}
		}
		/// <summary>
		/// The rectangle turned a quarter (counter-clockwise): each corner takes the uv of the
		/// next corner (LB from RB, RB from RT, RT from LT, LT from LB).
		/// </summary>
		protected static void SetVtxUVRot90(Vector2[] uvs, int idx, ref Vector2 uv0, ref Vector2 uv1) {
			uvs[idx] = new Vector2(uv1.x, uv0.y);
			uvs[idx + 1] = new Vector2(uv1.x, uv1.y);
			uvs[idx + 3] = new Vector2(uv0.x, uv1.y);
			uvs[idx + 2] = new Vector2(uv0.x, uv0.y);
		}
		/// <summary>
		/// Three quarters: each corner takes the uv of the previous corner.
		/// </summary>
		protected static void SetVtxUVRot270(Vector2[] uvs, int idx, ref Vector2 uv0, ref Vector2 uv1) {
			uvs[idx] = new Vector2(uv0.x, uv1.y);
			uvs[idx + 2] = new Vector2(uv1.x, uv1.y);
			uvs[idx + 3] = new Vector2(uv1.x, uv0.y);
			uvs[idx + 1] = new Vector2(uv0.x, uv0.y);
		}
		protected static void SetVtxColor(Color[] colors, int idx, ref Color color) {
			colors[idx] = color;
			colors[idx + 1] = color;
			colors[idx + 2] = color;
			colors[idx + 3] = color;
		}
		protected static void SetVtxAlpha(Color[] colors, int idx, ref Color color) {
			colors[idx].a = color.a;
			colors[idx + 1].a = color.a;
			colors[idx + 2].a = color.a;
			colors[idx + 3].a = color.a;
		}
		/// <summary>
		/// Second colour of the two-colour shaders (names with "c2"); the property names are this
		/// runtime's own.
		/// </summary>
		protected void SetTwoColors(Color color, float a, float b) {
			if (m_material == null) {
				return;
			}
			m_material.SetColor("_Color2", color);
			m_material.SetFloat("_Color2Mode", a);
			m_material.SetFloat("_Color2Power", b);
		}
		#endregion

		#region emitter
		/// <summary>
		/// Emitter position, rotation and lossy scale of the plug's node. True when the scale is
		/// not 1, i.e. particle offsets must be scaled (local mode); w0..w2 are scratch.
		/// </summary>
		protected bool GetTRS(out Vector3 pos, out Quaternion rot, out Vector3 scale, out rymMatrix3x3 rot_mtx, out Vector3 w0, out Vector3 w1, out Vector3 w2) {
			Transform t = m_plug.transform;
			pos = t.position;
			rot = t.rotation;
			scale = t.lossyScale;
			rot_mtx = default(rymMatrix3x3);
			rot_mtx.FromQuaternion(ref rot);
			w0 = Vector3.zero;
			w1 = Vector3.zero;
			w2 = Vector3.zero;
			return IsScaled(ref scale);
		}
		private static bool IsScaled(ref Vector3 scale) {
			const float EPSILON = 0.000001f;
			return !(Mathf.Abs(1.0f - scale.x) < EPSILON && Mathf.Abs(1.0f - scale.y) < EPSILON && Mathf.Abs(1.0f - scale.z) < EPSILON);
		}
		/// <summary>
		/// Child instance: pos and rot of the parent particle, origin of the shared sample mesh
		/// (the parent layer's emitter), and the parent layer's emitter scale.
		/// </summary>
		protected bool GetTRS_C(out Vector3 pos, out Vector3 origin, out Quaternion rot, out Vector3 scale, out rymMatrix3x3 rot_mtx, out Vector3 w0, out Vector3 w1, out Vector3 w2) {
			Transform t = m_p2child_work.root.m_plug.transform;
			pos = m_p2child_plug.pos;
			origin = t.position;
			rot = m_p2child_plug.rot;
			scale = t.lossyScale;
			rot_mtx = default(rymMatrix3x3);
			rot_mtx.FromQuaternion(ref rot);
			w0 = Vector3.zero;
			w1 = Vector3.zero;
			w2 = Vector3.zero;
			return IsScaled(ref scale);
		}
		/// <summary>
		/// GetTRS_C with the scale the parent gave its particle.
		/// </summary>
		protected bool GetTRS_C_ExendScale(out Vector3 pos, out Vector3 origin, out Quaternion rot, out Vector3 scale, out rymMatrix3x3 rot_mtx, out Vector3 w0, out Vector3 w1, out Vector3 w2) {
			GetTRS_C(out pos, out origin, out rot, out scale, out rot_mtx, out w0, out w1, out w2);
			scale = m_p2child_plug.scale;
			return IsScaled(ref scale);
		}
		/// <summary>
		/// The particle cap, tested once per update before the layer's catch-up loop.
		/// </summary>
		protected bool CanEmit() {
			return m_active_num < m_max_ptcl_num;
		}
		#endregion

		#region orientation
		/// <summary>
		/// right = rot * X, up = rot * Y.
		/// </summary>
		protected void Rot2Vec(out Vector3 right, out Vector3 up, ref Quaternion rot) {
			zenderiaUtil.QuaternionRight(out right, ref rot);
			zenderiaUtil.QuaternionUp(out up, ref rot);
		}
		/// <summary>
		/// Turns both vectors in place by mat.
		/// </summary>
		protected void Rot2Vec(ref Vector3 right, ref Vector3 up, ref rymMatrix3x3 mat) {
			mat.GetRotate(out right, ref right);
			mat.GetRotate(out up, ref up);
		}
		/// <summary>
		/// Billboard: rot is a roll inside the camera plane, so the quad faces the camera.
		/// </summary>
		public void Rot2VecBB(out Vector3 right, out Vector3 up, ref Quaternion rot) {
			Quaternion q = _cam_rot * rot;
			Rot2Vec(out right, out up, ref q);
		}
		/// <summary>
		/// Billboard turning about the world Y axis only, facing the camera from pos.
		/// </summary>
		protected void Rot2VecBBY(out Vector3 right, out Vector3 up, ref Quaternion rot, ref Vector3 pos) {
			Vector3 dir = pos - _cam_pos;
			dir.y = 0.0f;
			if (dir.x == 0.0f && dir.z == 0.0f) {
				zenderiaUtil.QuaternionForward(out dir, ref _cam_rot);
				dir.y = 0.0f;
			}
			Quaternion q = rot;
			if (dir.x != 0.0f || dir.z != 0.0f) {
				q = Quaternion.LookRotation(dir, Vector3.up) * rot;
			}
			Rot2Vec(out right, out up, ref q);
		}
		#endregion

		#region P2 child objects
		/// <summary>
		/// A parent layer's constructor calls this with its child samples (one per child
		/// definition, index k for Ptcl.child_objects[k]) and then with itself, as their root:
		/// InitSamples makes it their root.
		/// </summary>
		protected void P2ChildObject_Script_InitChildSamples(params object[] child_objects) {
			if (child_objects == null || (child_objects.Length == 1 && child_objects[0] == this)) {
				return;
			}
			m_child_samples = new rymFXObject[child_objects.Length];
			for (int ii = 0; ii < child_objects.Length; ii++) {
				m_child_samples[ii] = child_objects[ii] as rymFXObject;
			}
		}
		/// <summary>
		/// After the parent's InitMesh: each sample builds its shared mesh for as many instances
		/// as the parent has quads.
		/// </summary>
		protected void InitSamples() {
			m_child_objs = null;
			if (m_child_samples == null) {
				return;
			}
			int num = m_verts != null ? m_verts.Length / 4 : (int)m_max_ptcl_num;
			foreach (var sample in m_child_samples) {
				var p2 = sample as rymFXParticle2Base;
				if (p2 == null) {
					continue;
				}
				p2.m_fx = m_fx;
				p2.m_rand = m_rand;
				p2.m_p2child_work.root = this;
				p2.m_p2child_work.sample = p2;
				p2.m_instances.Clear();
				p2.SetupMaterial();
				p2.CSI(num);
			}
		}
		/// <summary>
		/// Before the parent runs: the samples start packing from their first vertex.
		/// </summary>
		protected void UpdateSamples() {
			if (m_child_samples == null) {
				return;
			}
			foreach (var sample in m_child_samples) {
				if (sample != null) {
					sample.m_child_pi = 0;
				}
			}
		}
		/// <summary>
		/// Each sample packs its live instances (CA), collapses the rest of its mesh and draws it
		/// at this layer's emitter, the origin GetTRS_C gives the children.
		/// </summary>
		protected void DrawSamples() {
			if (m_child_samples == null) {
				return;
			}
			foreach (var sample in m_child_samples) {
				var p2 = sample as rymFXParticle2Base;
				if (p2 == null || p2.m_mesh == null) {
					continue;
				}
				p2.m_child_pi = 0;
				foreach (var inst in p2.m_instances) {
					inst.CA();
				}
				for (int ii = p2.m_child_pi; ii < p2.m_verts.Length; ii++) {
					p2.m_verts[ii] = Vector3.zero;
				}
				p2.m_mesh.vertices = p2.m_verts;
				p2.m_mesh.uv = p2.m_uvs;
				p2.m_mesh.colors = p2.m_colors;
				p2.DrawMeshAt(m_plug.transform.position, _camera);
			}
		}
		/// <summary>
		/// For one parent particle (t = its life ratio): creates missing children from the
		/// samples, hands them the particle's state and updates them.
		/// </summary>
		protected static void P2ChildObject_Script_Proc(ref P2ChildObject_Script_ChildProcInfo info, rymFXObjectBase[] child_objects, float t) {
			for (int ii = 0; ii < child_objects.Length; ii++) {
				var child = child_objects[ii] as rymFXParticle2Base;
				if (child == null) {
					if (info.samples == null || ii >= info.samples.Length || info.samples[ii] == null) {
						continue;
					}
					child = info.samples[ii].CI(info.life) as rymFXParticle2Base;
					if (child == null) {
						continue;
					}
					child_objects[ii] = child;
				}
				var plug = child.m_p2child_plug;
				plug.end = info.life;
				plug.pos = info.pos;
				plug.rot = info.rot;
				plug.scale = info.scale;
				plug.color = info.color;
				child.m_fx_cur_frame = t * info.life;
				child.Update(_camera, info.elapsed_frame);
			}
		}
		/// <summary>
		/// Children of dead particles (m_child_objs): they age past their end, so they only let
		/// their particles die out, and are dropped when none is left.
		/// </summary>
		protected static void P2ChildObject_Script_Proc(rymFXObjectBase[] child_objs, float elapsed_frame) {
			if (child_objs == null) {
				return;
			}
			for (int ii = 0; ii < child_objs.Length; ii++) {
				var child = child_objs[ii] as rymFXParticle2Base;
				if (child == null) {
					continue;
				}
				child.m_fx_cur_frame += elapsed_frame;
				child.Update(_camera, elapsed_frame);
				if (child.m_active_num == 0 && child.m_fx_cur_frame > child.m_p2child_plug.end) {
					child.Unregister();
					child_objs[ii] = null;
				}
			}
		}
		/// <summary>
		/// The particle's slot is freed: its children leave it; those with live particles move to
		/// m_child_objs to finish.
		/// </summary>
		protected void FreeChild(rymFXObjectBase[] child_objects) {
			for (int ii = 0; ii < child_objects.Length; ii++) {
				var child = child_objects[ii] as rymFXParticle2Base;
				child_objects[ii] = null;
				if (child == null) {
					continue;
				}
				if (child.m_active_num == 0) {
					child.Unregister();
					continue;
				}
				int free = m_child_objs == null ? -1 : System.Array.IndexOf(m_child_objs, null);
				if (free < 0) {
					free = m_child_objs == null ? 0 : m_child_objs.Length;
					System.Array.Resize(ref m_child_objs, free + 4);
				}
				m_child_objs[free] = child;
			}
		}
		private void Unregister() {
			var sample = m_p2child_work.sample as rymFXParticle2Base;
			if (sample != null) {
				sample.m_instances.Remove(this);
			}
		}
		/// <summary>
		/// Called on a sample (from its CI): wires the new instance to the sample and its root,
		/// starts its emission state, runs its Init and registers it for packing.
		/// </summary>
		protected rymFXObject P2ChildObject_Script_Instantiate_Init(rymFXParticle2Base child, float ptcl_life) {
			child.m_fx = m_fx;
			child.m_rand = m_rand;
			child.m_object_index = m_object_index;
			child.m_p2child_work.root = m_p2child_work.root;
			child.m_p2child_work.sample = this;
			child.m_p2child_plug.end = ptcl_life;
			child.m_max_ptcl_num = m_max_ptcl_num;
			child.ResetEmitState();
			child.m_fx_cur_frame = 0.0f;
			child.Init();
			m_instances.Add(child);
			return child;
		}
		/// <summary>
		/// True: this layer only carries children; its own quads are not drawn.
		/// </summary>
		protected virtual bool GetNoDrawForChildFlag() {
			return false;
		}
		#endregion
	}
}
