// A plain stand-in for Unity's player loop, Time and Debug, written for this project, not Unity's code.
// Host is not a Unity type: it is this stand-in's own driver, which the host program and tests call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	public static class Host {
		internal static List<GameObject> s_objects = new List<GameObject>();	// live, in creation order
		static List<Object> s_pending = new List<Object>();	// Destroy() calls waiting for the end of the step
		static Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

		// One frame: Start (once, before the first Update a component sees), Update, LateUpdate to every
		// live enabled MonoBehaviour there at the start of the step, then the deferred Destroy calls.
		public static void Step(float deltaTime) {
			Time.deltaTime = deltaTime;
			Time.time += deltaTime;
			Time.frameCount++;
			Graphics.drawn.Clear();
			var list = new List<MonoBehaviour>();
			foreach (var go in s_objects) {
				foreach (var c in go.m_components) {
					var mb = c as MonoBehaviour;
					if (mb != null) {
						list.Add(mb);
					}
				}
			}
			foreach (var mb in list) {
				if (Live(mb) && !mb.m_started) {
					mb.m_started = true;
					Send(mb, "Start");
				}
			}
			foreach (var mb in list) {
				if (Live(mb) && mb.m_started) {
					Send(mb, "Update");
				}
			}
			foreach (var mb in list) {
				if (Live(mb) && mb.m_started) {
					Send(mb, "LateUpdate");
				}
			}
			while (s_pending.Count > 0) {
				var obj = s_pending[0];
				s_pending.RemoveAt(0);
				DestroyNow(obj);
			}
		}
		// Destroys every live GameObject (OnDisable, OnDestroy) and clears Time and Graphics.drawn.
		public static void Reset() {
			Exception error = null;
			foreach (var go in s_objects.ToArray()) {
				if (ReferenceEquals(go.transform.parent, null)) {
					try {
						DestroyNow(go);
					} catch (Exception e) {
						error = error ?? e;
					}
				}
			}
			s_objects.Clear();
			s_pending.Clear();
			Time.deltaTime = 0;
			Time.time = 0;
			Time.frameCount = 0;
			Graphics.drawn.Clear();
			if (error != null) {
				throw error;
			}
		}

		static bool Live(MonoBehaviour mb) {
			return !mb.m_destroyed && !mb.m_destroy_sent && mb.enabled;
		}
		internal static void Created(GameObject go) {
			s_objects.Add(go);
		}
		internal static void Added(Component c) {
			var b = c as Behaviour;
			if (b == null) {
				return;
			}
			Send(b, "Awake");
			if (b.enabled && !b.m_destroyed && !b.m_destroy_sent) {
				b.m_active = true;
				Send(b, "OnEnable");
			}
		}
		internal static void DestroyLater(Object obj) {
			if (obj != null && !s_pending.Contains(obj)) {
				s_pending.Add(obj);
			}
		}
		// OnDisable then OnDestroy to every MonoBehaviour of the GameObject and of its children, then
		// the whole hierarchy is gone. A component alone: the same for it.
		internal static void DestroyNow(Object obj) {
			if (obj == null) {
				return;
			}
			var go = obj as GameObject;
			if (go == null) {
				if (obj is Component) {
					DestroyComponents(new List<Component> { (Component)obj });
				} else {
					obj.m_destroyed = true;
				}
				return;
			}
			var all = new List<GameObject>();
			Collect(go, all);
			var components = new List<Component>();
			foreach (var g in all) {
				components.AddRange(g.m_components);
			}
			DestroyComponents(components);
			foreach (var g in all) {
				g.m_destroyed = true;
				s_objects.Remove(g);
			}
			go.transform.SetParent(null);
		}
		static void Collect(GameObject go, List<GameObject> all) {
			all.Add(go);
			foreach (var t in go.transform.m_children.ToArray()) {
				Collect(t.gameObject, all);
			}
		}
		static void DestroyComponents(List<Component> components) {
			foreach (var c in components) {
				var b = c as Behaviour;
				if (b != null && b.m_active && !b.m_destroy_sent) {
					b.m_active = false;
					Send(b, "OnDisable");
				}
			}
			foreach (var c in components) {
				if (!c.m_destroy_sent) {
					c.m_destroy_sent = true;
					Send(c, "OnDestroy");
				}
			}
			foreach (var c in components) {
				c.m_destroyed = true;
				if (!(c is Transform)) {
					c.gameObject.m_components.Remove(c);
				}
			}
		}

		// Calls the message on a MonoBehaviour: the most derived declaration of a method with that name
		// and no parameters (private and inherited ones too), once. Exceptions pass through unwrapped.
		internal static void Send(Component c, string message) {
			if (!(c is MonoBehaviour)) {
				return;
			}
			var m = Find(c.GetType(), message);
			if (m != null) {
				m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
			}
		}
		// SendMessage: a method with that name taking value, or taking nothing.
		internal static void Send(Component c, string message, object value) {
			for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
				foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (m.Name != message) {
						continue;
					}
					var ps = m.GetParameters();
					if (ps.Length == 0) {
						m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
						return;
					}
					if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))) {
						m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, new object[] { value }, null);
						return;
					}
				}
			}
		}
		static MethodInfo Find(Type type, string message) {
			MethodInfo found;
			if (s_methods.TryGetValue((type, message), out found)) {
				return found;
			}
			for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType) {
				found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			}
			s_methods[(type, message)] = found;
			return found;
		}
	}

	public static class Time {
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
		// Follows the steps (not the wall clock), so runs repeat exactly.
		public static float realtimeSinceStartup { get { return time; } }
		public static int frameCount { get; internal set; }
	}

	public static class Debug {
		public static bool isDebugBuild { get { return false; } }
		public static void Log(object message) {
			Console.Out.WriteLine(message);
		}
		public static void LogError(object message) {
			Console.Error.WriteLine(message);
		}
	}
}
