// A plain stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, Camera), written for this project, not Unity's code. Messages (Awake, Start, Update, ...)
// are sent by Host; a destroyed object compares equal to null, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public class Object {
		string m_name = "";
		internal bool m_destroyed;

		public string name {
			get { return NameOwner().m_name; }
			set { NameOwner().m_name = value; }
		}
		internal virtual Object NameOwner() {
			return this;
		}
		// Destroyed at the end of the current Host.Step.
		public static void Destroy(Object obj) {
			Host.DestroyLater(obj);
		}
		public static void DestroyImmediate(Object obj) {
			Host.DestroyNow(obj);
		}
		public static bool operator ==(Object a, Object b) {
			bool a_null = ReferenceEquals(a, null) || a.m_destroyed;
			bool b_null = ReferenceEquals(b, null) || b.m_destroyed;
			if (a_null || b_null) {
				return a_null && b_null;
			}
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) {
			return !(a == b);
		}
		public override bool Equals(object other) {
			return ReferenceEquals(this, other);
		}
		public override int GetHashCode() {
			return base.GetHashCode();
		}
		public override string ToString() {
			return name + " (" + GetType().FullName + ")";
		}
	}

	public class Component : Object {
		internal GameObject m_game_object;
		internal bool m_destroy_sent;	// OnDestroy sent (or under way)

		public GameObject gameObject { get { return m_game_object; } }
		public Transform transform { get { return m_game_object.transform; } }
		// The Camera on the same GameObject, or null.
		public Camera camera { get { return m_game_object.GetComponent<Camera>(); } }
		public T GetComponent<T>() where T : Component {
			return m_game_object.GetComponent<T>();
		}
		internal override Object NameOwner() {
			return ReferenceEquals(m_game_object, null) ? this : m_game_object;
		}
	}

	public class Behaviour : Component {
		bool m_enabled = true;
		internal bool m_active;	// OnEnable sent and no OnDisable since

		// Turning it on or off sends OnEnable / OnDisable.
		public bool enabled {
			get { return m_enabled; }
			set {
				m_enabled = value;
				if (!ReferenceEquals(m_game_object, null) && !m_destroyed && !m_destroy_sent && m_active != value) {
					m_active = value;
					Host.Send(this, value ? "OnEnable" : "OnDisable");
				}
			}
		}
	}

	public class MonoBehaviour : Behaviour {
		internal bool m_started;
	}

	public sealed class GameObject : Object {
		internal List<Component> m_components = new List<Component>();
		Transform m_transform;

		public GameObject() : this("New Game Object") {
		}
		public GameObject(string name) {
			this.name = name;
			m_transform = new Transform();
			m_transform.m_game_object = this;
			m_components.Add(m_transform);
			Host.Created(this);
		}
		public Transform transform { get { return m_transform; } }

		// Awake and OnEnable are sent here, before it returns.
		public T AddComponent<T>() where T : Component {
			return (T)AddComponent(typeof(T));
		}
		public Component AddComponent(Type type) {
			var c = (Component)Activator.CreateInstance(type, true);
			c.m_game_object = this;
			m_components.Add(c);
			Host.Added(c);
			return c;
		}
		public T GetComponent<T>() where T : Component {
			return (T)GetComponent(typeof(T));
		}
		public Component GetComponent(Type type) {
			foreach (var c in m_components) {
				if (!c.m_destroyed && type.IsInstanceOfType(c)) {
					return c;
				}
			}
			return null;
		}
		// The first live GameObject with that name, or null.
		public static GameObject Find(string name) {
			foreach (var go in Host.s_objects) {
				if (go.name == name) {
					return go;
				}
			}
			return null;
		}
		// Calls the method of that name (with value, or without arguments) on every MonoBehaviour here.
		public void SendMessage(string method, object value) {
			foreach (var c in m_components.ToArray()) {
				if (c is MonoBehaviour && !c.m_destroyed) {
					Host.Send(c, method, value);
				}
			}
		}
		public void SendMessage(string method) {
			SendMessage(method, null);
		}
	}

	public class Transform : Component {
		Vector3 m_local_position;
		Quaternion m_local_rotation = Quaternion.identity;
		Vector3 m_local_scale = Vector3.one;
		Transform m_parent;
		internal List<Transform> m_children = new List<Transform>();

		internal Transform() {
		}
		public Vector3 localPosition {
			get { return m_local_position; }
			set { m_local_position = value; }
		}
		public Quaternion localRotation {
			get { return m_local_rotation; }
			set { m_local_rotation = value; }
		}
		public Vector3 localScale {
			get { return m_local_scale; }
			set { m_local_scale = value; }
		}
		public Vector3 position {
			get { return m_parent == null ? m_local_position : m_parent.TransformPoint(m_local_position); }
			set { m_local_position = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
		}
		public Quaternion rotation {
			get { return m_parent == null ? m_local_rotation : m_parent.rotation * m_local_rotation; }
			set { m_local_rotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
		}
		// The product of the scales up the hierarchy (exact without rotated non-uniform scales).
		public Vector3 lossyScale {
			get { return m_parent == null ? m_local_scale : Vector3.Scale(m_parent.lossyScale, m_local_scale); }
		}
		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 up { get { return rotation * Vector3.up; } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }

		// Setting the parent keeps the local position, rotation and scale.
		public Transform parent {
			get { return m_parent; }
			set { SetParent(value); }
		}
		public void SetParent(Transform parent) {
			if (m_parent != null) {
				m_parent.m_children.Remove(this);
			}
			m_parent = parent;
			if (parent != null) {
				parent.m_children.Add(this);
			}
		}
		public int childCount { get { return m_children.Count; } }
		public Transform GetChild(int index) {
			return m_children[index];
		}
		internal Vector3 TransformPoint(Vector3 p) {
			for (var t = this; t != null; t = t.m_parent) {
				p = t.m_local_position + t.m_local_rotation * Vector3.Scale(t.m_local_scale, p);
			}
			return p;
		}
		internal Vector3 InverseTransformPoint(Vector3 p) {
			if (m_parent != null) {
				p = m_parent.InverseTransformPoint(p);
			}
			p = Quaternion.Inverse(m_local_rotation) * (p - m_local_position);
			return new Vector3(Div(p.x, m_local_scale.x), Div(p.y, m_local_scale.y), Div(p.z, m_local_scale.z));
		}
		static float Div(float a, float b) {
			return b != 0 ? a / b : 0;
		}
	}

	public sealed class Camera : Behaviour {
		public float fieldOfView { get; set; } = 60;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5;
		public float aspect { get; set; } = 16f / 9f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000;
		public bool isOrthoGraphic {
			get { return orthographic; }
			set { orthographic = value; }
		}
		// The first live enabled camera, or null.
		public static Camera main {
			get {
				var all = allCameras;
				return all.Length > 0 ? all[0] : null;
			}
		}
		// Live enabled cameras, in the order their GameObjects were made.
		public static Camera[] allCameras {
			get {
				var list = new List<Camera>();
				foreach (var go in Host.s_objects) {
					foreach (var c in go.m_components) {
						var cam = c as Camera;
						if (cam != null && cam.enabled) {
							list.Add(cam);
						}
					}
				}
				return list.ToArray();
			}
		}
	}
}
