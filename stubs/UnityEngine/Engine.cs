// Stand-in for UnityEngine's Time, Random (seeded by the host), Input (keys pressed by the host),
// Debug, KeyCode, GUI (GUI.Box keeps the text it would draw) and Screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public static class Time
	{
		public static float time { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static float deltaTime { get; internal set; }
	}

	public static class Random
	{
		private static System.Random random = new System.Random(0);

		public static void InitState(int seed) => random = new System.Random(seed);

		public static float value => (float)random.NextDouble();

		public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

		public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
	}

	public static class Input
	{
		private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
		private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

		/// <summary>Host side: the key is pressed (and held) for the next frame.</summary>
		public static void Press(KeyCode key)
		{
			down.Add(key);
			held.Add(key);
		}

		public static bool GetKeyDown(KeyCode key) => down.Contains(key);

		public static bool GetKey(KeyCode key) => held.Contains(key);

		internal static void EndFrame()
		{
			down.Clear();
			// Held keys are cleared here as well, so GetKey is true only in the frame the host
			// called Press. In Unity, GetKey stays true for every frame the key is held down.
			held.Clear();
		}
	}

	public enum KeyCode
	{
		None = 0,
		Space = 32,
		Alpha1 = 49,
		Alpha2 = 50,
		Alpha3 = 51,
		Alpha4 = 52,
		Keypad1 = 257,
		Keypad2 = 258,
		Keypad3 = 259,
		Keypad4 = 260,
		A = 97,
		B = 98,
		D = 100,
		E = 101,
		F = 102,
		N = 110,
		Q = 113,
		R = 114,
		S = 115,
		W = 119,
		UpArrow = 273,
		DownArrow = 274,
		RightArrow = 275,
		LeftArrow = 276,
		RightShift = 303,
		LeftShift = 304,
		F9 = 290,
		Mouse0 = 323,
		Mouse1 = 324,
		Mouse2 = 325,
	}

	public static class Debug
	{
		public static event Action<string> Logged;

		public static void Log(object message) => Logged?.Invoke(message?.ToString());
		/// <summary>
		/// Warnings and errors go through the same Logged event as plain messages and cannot be
		/// told apart. Unity tags each entry with its log type.
		/// </summary>
		public static void LogWarning(object message) => Logged?.Invoke(message?.ToString());
		public static void LogError(object message) => Logged?.Invoke(message?.ToString());
		public static void LogException(Exception e) => Logged?.Invoke(e.ToString());
	}

	public static class Screen
	{
		/// <summary>
		/// This is a fixed value. Unity returns the actual height of the screen or window in
		/// pixels.
		/// </summary>
		public static int height => 1080;
	}

	public enum TextAnchor
	{
		UpperLeft,
	}

	public class GUIContent
	{
		public GUIContent(string text) => this.text = text;

		public string text { get; }
	}

	public class GUIStyle
	{
		public GUIStyle() { }
		/// <summary>
		/// Nothing is copied from other, so the new style keeps the defaults (for example fontSize
		/// 12). Unity's copy constructor copies every setting of the given style.
		/// </summary>
		public GUIStyle(GUIStyle other) { }

		public TextAnchor alignment { get; set; }
		public int fontSize { get; set; } = 12;
		public bool wordWrap { get; set; }
		public bool richText { get; set; }

		/// <summary>Lines of text at about half a font size per character, wrapped to the width.</summary>
		public float CalcHeight(GUIContent content, float width)
		{
			int perLine = Math.Max(1, (int)(width / (fontSize * 0.5f)));
			int lines = content.text.Split('\n').Sum(line => 1 + line.Length / perLine);
			return lines * fontSize * 1.2f;
		}
	}

	public class GUISkin
	{
		public GUIStyle box { get; } = new GUIStyle();
	}

	public static class GUI
	{
		/// <summary>What GUI.Box drew this frame, for the host's show.</summary>
		public static readonly List<string> Drawn = new List<string>();

		public static GUISkin skin { get; } = new GUISkin();

		public static void Box(Rect position, string text) => Drawn.Add(text);

		public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(text);
	}
}
