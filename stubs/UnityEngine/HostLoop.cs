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

			foreach (MonoBehaviour b in Behaviours())
				EnsureStarted(b);
			Each("FixedUpdate");
			Physics.Simulate(Time.fixedDeltaTime);
			Each("Update");

			GL.ClearFrame();
			foreach (Camera cam in Cameras())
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

		static List<MonoBehaviour> Behaviours()
		{
			List<MonoBehaviour> result = new List<MonoBehaviour>();
			foreach (GameObject go in GameObject.s_Scene)
				foreach (Component c in go.m_Components)
					if (c is MonoBehaviour)
						result.Add((MonoBehaviour)c);
			return result;
		}

		static List<Camera> Cameras()
		{
			List<Camera> result = new List<Camera>();
			foreach (GameObject go in GameObject.s_Scene)
				foreach (Component c in go.m_Components)
					if (c is Camera)
						result.Add((Camera)c);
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
			foreach (MonoBehaviour b in Behaviours())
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
