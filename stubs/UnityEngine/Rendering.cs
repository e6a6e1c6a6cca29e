// Stand-in for Unity's engine (not Unity's source): the renderer is not rebuilt. Cameras,
// render textures, shaders and materials hold their settings; Blit and Gizmos draw nothing; GL
// keeps the current frame's lines so they can be read back; GUIText holds its text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Skybox = 1,
		SolidColor = 2
	}

	[Flags]
	public enum DepthTextureMode
	{
		None = 0,
		Depth = 1
	}

	public enum RenderTextureFormat
	{
		Depth = 1
	}

	public sealed class Camera : Behaviour
	{
		public float orthographicSize { get; set; } = 5f;
		public float fieldOfView { get; set; } = 60f;
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		public int cullingMask { get; set; } = -1;
		public DepthTextureMode depthTextureMode { get; set; }
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
		public RenderTexture targetTexture { get; set; }

		// The screen is 640 x 480, unless the camera renders into a texture.
		public int pixelWidth { get { return targetTexture != null ? targetTexture.width : 640; } }
		/// <summary>
		/// The camera's rect is not applied, while Unity gives the viewport's size: a rect 0.5 wide
		/// on a 640-pixel screen gives 320 there but 640 here.
		/// </summary>
		public int pixelHeight { get { return targetTexture != null ? targetTexture.height : 480; } }

		public void CopyFrom(Camera other)
		{
			if (other == null)
				return;
			orthographicSize = other.orthographicSize;
			fieldOfView = other.fieldOfView;
			rect = other.rect;
			cullingMask = other.cullingMask;
			depthTextureMode = other.depthTextureMode;
			clearFlags = other.clearFlags;
			backgroundColor = other.backgroundColor;
			targetTexture = other.targetTexture;
		}

		/// <summary>
		/// Nothing is rendered in this stub, while Unity renders the camera with the replacement
		/// shader.
		/// </summary>
		public void RenderWithShader(Shader shader, string replacementTag) { }
	}

	public sealed class RenderTexture : Object
	{
		public RenderTexture(int width, int height, int depth)
		{
			this.width = width;
			this.height = height;
			this.depth = depth;
		}

		public int width { get; set; }
		public int height { get; set; }
		public int depth { get; set; }

		/// <summary>
		/// A new texture is made on every call and ReleaseTemporary does nothing, while Unity
		/// reuses released temporaries.
		/// </summary>
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
		{
			return new RenderTexture(width, height, depthBuffer);
		}

		public static void ReleaseTemporary(RenderTexture temp) { }

		public Vector2 GetTexelOffset() { return new Vector2(0f, 0f); }
	}

	public static class Graphics
	{
		public static void Blit(RenderTexture source, RenderTexture dest) { }
		public static void BlitMultiTap(RenderTexture source, RenderTexture dest, Material mat, params Vector2[] offsets) { }
	}

	public sealed class Shader : Object
	{
		static readonly Regex s_NameLine = new Regex("^\\s*Shader\\s+\"([^\"]+)\"");
		static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
		static readonly Dictionary<string, float> s_Globals = new Dictionary<string, float>();

		internal Shader(string name) { this.name = name; }

		/// <summary>
		/// This is true for every shader in this stub, while Unity gives false when the shader
		/// cannot run on the hardware.
		/// </summary>
		public bool isSupported { get { return true; } }

		public static int globalMaximumLOD { get; set; } = int.MaxValue;

		// Looks the name up in the *.shader files beside the program; null when none holds it.
		public static Shader Find(string name)
		{
			Shader shader;
			if (s_Found.TryGetValue(name, out shader) && shader != null)
				return shader;
			foreach (string file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.shader", SearchOption.AllDirectories))
				foreach (string line in File.ReadLines(file))
				{
					Match m = s_NameLine.Match(line);
					if (m.Success && m.Groups[1].Value == name)
						return s_Found[name] = new Shader(name);
				}
			return null;
		}

		internal static string NameIn(string source)
		{
			Match m = Regex.Match(source ?? "", "Shader\\s+\"([^\"]+)\"");
			return m.Success ? m.Groups[1].Value : "";
		}

		public static void SetGlobalFloat(string name, float value) { s_Globals[name] = value; }

		public static float GetGlobalFloat(string name)
		{
			float value;
			return s_Globals.TryGetValue(name, out value) ? value : 0f;
		}

		internal static void ResetGlobals()
		{
			s_Globals.Clear();
			globalMaximumLOD = int.MaxValue;
		}
	}

	public sealed class Material : Object
	{
		public Material(Shader shader) { this.shader = shader; }

		// A material built from inline shader source; its shader takes the name in the source.
		public Material(string contents) { shader = new Shader(Shader.NameIn(contents)); }

		internal Material() { }

		public Shader shader { get; set; }
		public Color color { get; set; } = Color.white;

		public bool SetPass(int pass) { return true; }
	}

	public static class GL
	{
		public const int LINES = 1;

		static readonly List<Vector3> s_Vertices = new List<Vector3>();
		static readonly List<Color> s_Colors = new List<Color>();
		static Color s_Color = UnityEngine.Color.white;
		static bool s_Drawing;

		// Read-back for the host (not Unity API): the vertices given between Begin and End in the
		// current frame, and the colour each one was given with.
		public static readonly IList<Vector3> vertices = s_Vertices.AsReadOnly();
		public static readonly IList<Color> colors = s_Colors.AsReadOnly();

		public static void Begin(int mode) { s_Drawing = true; }
		public static void End() { s_Drawing = false; }
		public static void Color(Color c) { s_Color = c; }

		public static void Vertex3(float x, float y, float z)
		{
			if (!s_Drawing)
				return;
			s_Vertices.Add(new Vector3(x, y, z));
			s_Colors.Add(s_Color);
		}

		internal static void ClearFrame()
		{
			s_Vertices.Clear();
			s_Colors.Clear();
			s_Color = UnityEngine.Color.white;
			s_Drawing = false;
		}
	}

	public enum TextAlignment
	{
		Left,
		Center,
		Right
	}

	public enum TextAnchor
	{
		UpperLeft,
		UpperCenter,
		UpperRight,
		MiddleLeft,
		MiddleCenter,
		MiddleRight,
		LowerLeft,
		LowerCenter,
		LowerRight
	}

	public sealed class GUIText : Behaviour
	{
		Material m_Material;

		public string text { get; set; } = "";
		public TextAlignment alignment { get; set; }
		public TextAnchor anchor { get; set; }

		public Material material
		{
			get { return m_Material ?? (m_Material = new Material()); }
			set { m_Material = value; }
		}
	}

	public static class Gizmos
	{
		public static Color color { get; set; }
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawWireCube(Vector3 center, Vector3 size) { }
		public static void DrawCube(Vector3 center, Vector3 size) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
	}
}
