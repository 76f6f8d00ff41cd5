// A plain stand-in for Unity's assets and drawing (Mesh, Material, Shader, Texture, TextAsset, Resources,
// Graphics), written for this project, not Unity's code. Nothing is rendered: Graphics.DrawMesh records
// each call in Graphics.drawn.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine {
	public class Mesh : Object {
		Vector3[] m_vertices = new Vector3[0];
		Vector2[] m_uv = new Vector2[0];
		Color[] m_colors = new Color[0];
		int[] m_triangles = new int[0];

		// As in Unity, arrays are copied in and out: changes reach the mesh only when set again.
		public Vector3[] vertices {
			get { return (Vector3[])m_vertices.Clone(); }
			set { m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
		}
		public Vector2[] uv {
			get { return (Vector2[])m_uv.Clone(); }
			set { m_uv = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
		}
		public Color[] colors {
			get { return (Color[])m_colors.Clone(); }
			set { m_colors = value == null ? new Color[0] : (Color[])value.Clone(); }
		}
		public int[] triangles {
			get { return (int[])m_triangles.Clone(); }
			set { m_triangles = value == null ? new int[0] : (int[])value.Clone(); }
		}
		public void MarkDynamic() {
		}
		public void Clear() {
			m_vertices = new Vector3[0];
			m_uv = new Vector2[0];
			m_colors = new Color[0];
			m_triangles = new int[0];
		}
	}

	public class Shader : Object {
		static Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

		// Every name is found: the same Shader for the same name.
		public static Shader Find(string name) {
			Shader shader;
			if (!s_shaders.TryGetValue(name, out shader)) {
				shader = new Shader();
				shader.name = name;
				s_shaders[name] = shader;
			}
			return shader;
		}
	}

	public class Material : Object {
		Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
		Dictionary<string, float> m_floats = new Dictionary<string, float>();

		public Shader shader { get; set; }
		public Texture mainTexture { get; set; }
		public int renderQueue { get; set; } = 2000;

		public Material(Shader shader) {
			this.shader = shader;
		}
		public Material(Material source) {
			name = source.name;
			shader = source.shader;
			mainTexture = source.mainTexture;
			renderQueue = source.renderQueue;
			m_colors = new Dictionary<string, Color>(source.m_colors);
			m_floats = new Dictionary<string, float>(source.m_floats);
		}
		// The "_Color" property; white until set.
		public Color color {
			get {
				Color c;
				return m_colors.TryGetValue("_Color", out c) ? c : Color.white;
			}
			set { m_colors["_Color"] = value; }
		}
		public void SetColor(string propertyName, Color color) {
			m_colors[propertyName] = color;
		}
		public void SetFloat(string propertyName, float value) {
			m_floats[propertyName] = value;
		}
	}

	public class Texture : Object {
		public int width { get; protected set; }
		public int height { get; protected set; }
	}

	public class Texture2D : Texture {
		public Texture2D(int width, int height) {
			this.width = width;
			this.height = height;
		}
	}

	public class TextAsset : Object {
		string m_text;

		public TextAsset() : this("") {
		}
		public TextAsset(string text) {
			m_text = text;
		}
		public string text { get { return m_text; } }
		public byte[] bytes { get { return Encoding.UTF8.GetBytes(m_text); } }
	}

	public static class Resources {
		// Missing art is a blank placeholder: a 1x1 Texture2D named after the path.
		public static Object Load(string path) {
			var texture = new Texture2D(1, 1);
			texture.name = path;
			return texture;
		}
	}

	public static class Graphics {
		public class DrawCall {
			public Mesh mesh;
			public Vector3[] vertices;	// copies of the mesh's arrays at the call
			public Color[] colors;
			public Matrix4x4 matrix;
			public Material material;
			public Camera camera;
			public int frame;
		}

		// This step's calls; cleared at the start of each Host.Step.
		public static List<DrawCall> drawn = new List<DrawCall>();

		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) {
			drawn.Add(new DrawCall {
				mesh = mesh,
				vertices = mesh == null ? null : mesh.vertices,
				colors = mesh == null ? null : mesh.colors,
				matrix = matrix,
				material = material,
				camera = camera,
				frame = Time.frameCount,
			});
		}
		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera) {
			DrawMesh(mesh, Matrix4x4.TRS(position, rotation, Vector3.one), material, layer, camera);
		}
	}
}
