// A plain stand-in for Unity's AndroidJavaObject (not the real JNI bridge): a Java class name
// names the C# stand-in class of the same full name in stubs/Android (e.g.
// net.gree.unitywebview.WebViewPlugin); Call/Get reach its public members by reflection,
// CallStatic/GetStatic its static ones. Objects handed in or back are unwrapped/wrapped.
using System;
using System.Reflection;

namespace UnityEngine
{
	public class AndroidJavaObject : IDisposable
	{
		protected Type m_class;
		protected object m_object;

		public AndroidJavaObject(string className, params object[] args)
		{
			m_class = FindClass(className);
			m_object = Activator.CreateInstance(m_class, Unwrap(args));
		}

		internal AndroidJavaObject(Type type, object obj)
		{
			m_class = type;
			m_object = obj;
		}

		public void Call(string methodName, params object[] args)
		{
			Invoke(m_object, BindingFlags.Instance | BindingFlags.InvokeMethod, methodName, args);
		}

		public T Call<T>(string methodName, params object[] args)
		{
			return Wrap<T>(Invoke(m_object, BindingFlags.Instance | BindingFlags.InvokeMethod, methodName, args));
		}

		public void CallStatic(string methodName, params object[] args)
		{
			Invoke(null, BindingFlags.Static | BindingFlags.InvokeMethod, methodName, args);
		}

		public T CallStatic<T>(string methodName, params object[] args)
		{
			return Wrap<T>(Invoke(null, BindingFlags.Static | BindingFlags.InvokeMethod, methodName, args));
		}

		public T Get<T>(string fieldName)
		{
			return Wrap<T>(Invoke(m_object, BindingFlags.Instance | BindingFlags.GetField, fieldName, new object[0]));
		}

		public T GetStatic<T>(string fieldName)
		{
			return Wrap<T>(Invoke(null, BindingFlags.Static | BindingFlags.GetField, fieldName, new object[0]));
		}

		// Frees this reference (the Java object itself lives on).
		public void Dispose()
		{
			m_object = null;
		}

		protected static Type FindClass(string className)
		{
			Type type = typeof(AndroidJavaObject).Assembly.GetType(className);
			if (type == null) {
				throw new Exception("java.lang.ClassNotFoundException: " + className);
			}
			return type;
		}

		object Invoke(object target, BindingFlags flags, string name, object[] args)
		{
			return m_class.InvokeMember(name, flags | BindingFlags.Public, null, target, Unwrap(args));
		}

		static object[] Unwrap(object[] args)
		{
			object[] a = new object[args.Length];
			for (int i = 0; i < args.Length; i++) {
				AndroidJavaObject o = args[i] as AndroidJavaObject;
				a[i] = o != null ? o.m_object : args[i];
			}
			return a;
		}

		static T Wrap<T>(object value)
		{
			if (typeof(T) == typeof(AndroidJavaObject)) {
				return value == null ? default(T) : (T)(object)new AndroidJavaObject(value.GetType(), value);
			}
			return (T)value;
		}
	}
}
