// Stand-in for Unity's engine: this file is the HOST'S PART, not Unity API. It runs the player
// loop the Unity player would run (Start, FixedUpdate, the contact step, Update, the camera
// messages, then time moves on), lets the host report key presses, and resets the scene.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class HostLoop
	{
		static readonly HashSet<KeyCode> s_Pending = new HashSet<KeyCode>();

		// One frame.
		public static void RunFrame()
		{
			Input.s_Down.Clear();
			Input.s_Down.UnionWith(s_Pending);
			s_Pending.Clear();

			foreach (MonoBehaviour b in All<MonoBehaviour>())
				EnsureStarted(b);
			Each("FixedUpdate");
			Physics.Simulate(Time.fixedDeltaTime);
			Each("Update");

			GL.ClearFrame();
			foreach (Camera cam in All<Camera>())
			{
				if (!cam.isActiveAndEnabled)
					continue;
				RenderTexture source = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 24);
				RenderTexture destination = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 24);
				OnCameraObject(cam, "OnPreRender");
				OnCameraObject(cam, "OnPostRender");
				OnCameraObject(cam, "OnRenderImage", source, destination);
			}

			Time.Advance();
			Input.s_Down.Clear();
		}

		public static void RunFrames(int count)
		{
			for (int i = 0; i < count; i++)
				RunFrame();
		}

		// The key counts as pressed (Input.GetKeyDown) during the next frame only.
		public static void PressKey(KeyCode key) { s_Pending.Add(key); }

		// Destroys every live GameObject and puts the engine's global state back to its start.
		public static void ResetScene()
		{
			foreach (GameObject go in GameObject.s_Scene.ToArray())
				if (go && go.transform.parent == null)
					Object.DestroyImmediate(go);
			foreach (GameObject go in GameObject.s_Scene.ToArray())
				Object.DestroyImmediate(go);

			Time.Reset();
			Physics.ResetState();
			Shader.ResetGlobals();
			GL.ClearFrame();
			s_Pending.Clear();
			Input.s_Down.Clear();
		}

		// A snapshot of the scene's components of one type.
		static List<T> All<T>() where T : Component
		{
			List<T> result = new List<T>();
			foreach (GameObject go in GameObject.s_Scene)
				foreach (Component c in go.m_Components)
					if (c is T)
						result.Add((T)c);
			return result;
		}

		// Start once, before the behaviour's first FixedUpdate or Update.
		static void EnsureStarted(MonoBehaviour b)
		{
			if (b.m_Started || !b.isActiveAndEnabled)
				return;
			b.m_Started = true;
			Messages.Send(b, "Start");
		}

		static void Each(string message)
		{
			foreach (MonoBehaviour b in All<MonoBehaviour>())
			{
				EnsureStarted(b);
				if (b.isActiveAndEnabled)
					Messages.Send(b, message);
			}
		}

		static void OnCameraObject(Camera cam, string message, params object[] args)
		{
			if (cam.m_Destroyed)
				return;
			foreach (Component c in cam.gameObject.m_Components.ToArray())
			{
				MonoBehaviour b = c as MonoBehaviour;
				if (b != null && b.isActiveAndEnabled)
					Messages.Send(b, message, args);
			}
		}
	}
}
