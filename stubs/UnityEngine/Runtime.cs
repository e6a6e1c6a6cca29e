// Stand-in for Unity's engine (not Unity's source): Time, Debug, Application, SystemInfo and
// Input, as the project calls them. Time and the pressed keys are driven by HostLoop.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Time
	{
		static double s_Time;

		public static float deltaTime { get; private set; } = 0.02f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float timeScale { get; set; } = 1f;
		public static float time { get { return (float)s_Time; } }
		public static int frameCount { get; private set; }

		// Driven by HostLoop: one frame of fixedDeltaTime has passed.
		internal static void Advance()
		{
			deltaTime = fixedDeltaTime;
			s_Time += deltaTime;
			frameCount++;
		}

		internal static void Reset()
		{
			s_Time = 0.0;
			frameCount = 0;
			timeScale = 1f;
			fixedDeltaTime = 0.02f;
			deltaTime = 0.02f;
		}
	}

	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
		public static void LogError(object message) { Console.WriteLine("Error: " + message); }
	}

	public enum RuntimePlatform
	{
		OSXEditor,
		OSXPlayer,
		WindowsPlayer,
		WindowsEditor,
		LinuxPlayer
	}

	public enum iPhoneGeneration
	{
	}

	public static class Application
	{
		public static bool isPlaying { get { return true; } }

		public static RuntimePlatform platform
		{
			get
			{
				if (OperatingSystem.IsWindows())
					return RuntimePlatform.WindowsPlayer;
				if (OperatingSystem.IsMacOS())
					return RuntimePlatform.OSXPlayer;
				return RuntimePlatform.LinuxPlayer;
			}
		}
	}

	public static class SystemInfo
	{
		public static bool supportsImageEffects { get { return true; } }
		public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
	}

	public enum KeyCode
	{
		None = 0,
		Return = 13,
		Escape = 27,
		Space = 32,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
	}

	public static class Input
	{
		// Keys the host reported for the current frame.
		internal static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();

		public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
	}
}
