using UnityEngine;

namespace rhyme {
	/// <summary>
	/// An object a plug updates and draws. The plug calls Attach, then Init; each frame and camera
	/// Update, then Draw.
	/// </summary>
	public class rymFXObject : rymFXObjectBase {
		// Free-slot sentinel of some layers.
		public const float UNUSE_FRAME = float.MaxValue;

		public zenderiaFXPlug m_plug;
		public zenderiaFX m_fx;
		public Mesh m_mesh;
		public Vector3[] m_verts;
		public Vector2[] m_uvs;
		public Color[] m_colors;
		// On a child sample: the vertex index where the next child instance packs its quads.
		public int m_child_pi;

		public virtual void Attach(zenderiaFX fx, zenderiaFXPlug plug) {
			m_fx = fx;
			m_plug = plug;
		}
		public virtual void Init() {
		}
		public virtual void Update(Camera camera, float elapsed_frame) {
		}
		public virtual void Draw(Camera camera) {
		}
		/// <summary>
		/// Something is still alive (particles, children).
		/// </summary>
		public virtual bool IsActive() {
			return false;
		}
		/// <summary>
		/// The effect wrapped its loop.
		/// </summary>
		public virtual void OnLooped() {
		}
		public virtual void OnDestroy() {
		}

		// Child samples (rymFXParticle2Base): build the shared mesh for num instances, create an
		// instance, and pack an instance's quads into the sample's mesh.
		public virtual void CSI(int num) {
		}
		public virtual rymFXObject CI(float ptcl_life) {
			return null;
		}
		public virtual void CA() {
		}
	}
}
