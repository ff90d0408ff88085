// Stand-in for UnboundLib: the mod options menu (RegisterMenu and MenuHandler's text, slider and
// toggle controls, kept so the host can list and move them) and the game mode hooks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace UnboundLib
{
	public static class Unbound
	{
		/// <summary>The registered menus: name and the action that builds the page.</summary>
		public static readonly List<(string name, Action<GameObject> build)> Menus = new List<(string, Action<GameObject>)>();

		public static void RegisterMenu(string name, Action onClick, Action<GameObject> menuBuilder, GameObject parentForMenu = null, bool showInPauseMenu = false)
		{
			Menus.Add((name, menuBuilder));
		}
	}
}

namespace UnboundLib.Utils.UI
{
	/// <summary>A menu control as the host sees it: a label, what it shows, and how a user sets it.</summary>
	public sealed class MenuControl
	{
		public string Kind;
		public Func<string> Label;
		public Func<string> Shown;
		public Action<string> Set;
	}

	public static class MenuHandler
	{
		public static readonly List<MenuControl> Controls = new List<MenuControl>();

		public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uGUI, int fontSize = 60)
		{
			var go = new GameObject("Text");
			go.transform.SetParent(parent.transform);
			TextMeshProUGUI label = uGUI = go.AddComponent<TextMeshProUGUI>();
			label.text = text;
			Controls.Add(new MenuControl { Kind = "text", Label = () => label.text, Shown = () => "" });
			return go;
		}

		public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue,
			Action<float> onValueChangedAction, out UnityEngine.UI.Slider slider, bool wholeNumbers = false)
		{
			var go = new GameObject(text);
			go.transform.SetParent(parent.transform);
			UnityEngine.UI.Slider s = slider = go.AddComponent<UnityEngine.UI.Slider>();
			// As a Unity slider does, every value it takes is clamped to the range and, with
			// wholeNumbers, rounded.
			float Fit(float v) => wholeNumbers ? Mathf.RoundToInt(Mathf.Clamp(v, minValue, maxValue)) : Mathf.Clamp(v, minValue, maxValue);
			s.value = Fit(defaultValue);
			Controls.Add(new MenuControl
			{
				Kind = "slider",
				Label = () => text,
				Shown = () => s.value.ToString(CultureInfo.InvariantCulture),
				Set = value =>
				{
					s.value = Fit(float.Parse(value, CultureInfo.InvariantCulture));
					onValueChangedAction(s.value);
				},
			});
			return go;
		}

		public static GameObject CreateToggle(bool value, string text, GameObject parent, Action<bool> onValueChangedAction, int fontSize = 60)
		{
			var go = new GameObject(text);
			go.transform.SetParent(parent.transform);
			bool on = value;
			Controls.Add(new MenuControl
			{
				Kind = "toggle",
				Label = () => text,
				Shown = () => on ? "on" : "off",
				Set = v =>
				{
					on = v == "on" || v == "true" || v == "1";
					onValueChangedAction(on);
				},
			});
			return go;
		}
	}
}

namespace UnityEngine.UI
{
	public class Slider : MonoBehaviour
	{
		public float value { get; set; }
	}
}

namespace UnboundLib.GameModes
{
	public interface IGameModeHandler
	{
		bool AllowTeams { get; }
	}

	public static class GameModeHooks
	{
		public const string HookGameStart = "GameStart";
		public const string HookGameEnd = "GameEnd";
		public const string HookPointStart = "PointStart";
		public const string HookPointEnd = "PointEnd";
		public const string HookPickStart = "PickStart";
		public const string HookPickEnd = "PickEnd";
	}

	public static class GameModeManager
	{
		private sealed class Handler : IGameModeHandler
		{
			public bool AllowTeams { get; set; } = true;
		}

		private sealed class HookRunner : MonoBehaviour
		{
		}

		private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks =
			new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>(StringComparer.OrdinalIgnoreCase);
		private static HookRunner runner;

		public static IGameModeHandler CurrentHandler { get; private set; } = new Handler();

		/// <summary>Host side: whether the current game mode allows teams.</summary>
		public static void SetAllowTeams(bool allow) => ((Handler)CurrentHandler).AllowTeams = allow;

		public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
		{
			if (!hooks.TryGetValue(key, out var list)) hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
			list.Add(action);
		}

		/// <summary>Host side: the game mode fires the hook; each handler runs as a coroutine.</summary>
		public static void TriggerHook(string key)
		{
			if (runner == null) runner = new GameObject("GameModeManager").AddComponent<HookRunner>();
			if (!hooks.TryGetValue(key, out var list)) return;
			foreach (var action in list.ToArray())
			{
				IEnumerator routine = action(CurrentHandler);
				if (routine != null) runner.StartCoroutine(routine);
			}
		}
	}
}
