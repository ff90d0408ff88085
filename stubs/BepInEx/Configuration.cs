// Stand-in for BepInEx.Configuration: a ConfigFile that binds entries from, and saves them to, a
// .cfg file ("[Section]" headers and "Key = Value" lines), with AcceptableValueRange clamping and
// SettingChanged on a change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public T MinValue { get; }
		public T MaxValue { get; }

		public override object Clamp(object value) =>
			MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public sealed class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
	}

	public sealed class ConfigDefinition
	{
		public ConfigDefinition(string section, string key)
		{
			// No check on the section and key here; BepInEx throws on empty text or on characters
			// such as '=' or square brackets.
			Section = section;
			Key = key;
		}

		public string Section { get; }
		public string Key { get; }
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
		{
			ConfigFile = file;
			Definition = definition;
			Description = description;
		}

		public ConfigFile ConfigFile { get; }
		public ConfigDefinition Definition { get; }
		public ConfigDescription Description { get; }
		public abstract object BoxedValue { get; set; }

		internal string Serialize() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
			: base(file, definition, description)
		{
			value = Clamp(defaultValue);
		}

		public event EventHandler SettingChanged;

		public T Value
		{
			get => value;
			set
			{
				T clamped = Clamp(value);
				if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
				this.value = clamped;
				ConfigFile.Save();
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public override object BoxedValue { get => Value; set => Value = (T)value; }

		private T Clamp(T raw) =>
			Description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(raw) : raw;

		internal void Load(string text)
		{
			try
			{
				object parsed = typeof(T).IsEnum
					? Enum.Parse(typeof(T), text, true)
					: Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
				value = Clamp((T)parsed);
			}
			catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
			{
				// An unreadable value keeps the default, as BepInEx does.
			}
		}
	}

	public sealed class ConfigFile
	{
		private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
		private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

		public ConfigFile(string configPath, bool saveOnInit)
		{
			ConfigFilePath = configPath;
			// saveOnInit is ignored: with no file, nothing is written until the first Bind,
			// whereas BepInEx saves the new file at once when it is true.
			if (!File.Exists(configPath)) return;
			string section = "";
			foreach (string raw in File.ReadAllLines(configPath))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
				else if (!line.StartsWith("#") && line.Contains('='))
				{
					int eq = line.IndexOf('=');
					orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
				}
			}
		}

		public string ConfigFilePath { get; }

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
			var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
			if (orphans.TryGetValue((section, key), out string text)) entry.Load(text);
			entries[(section, key)] = entry;
			Save();
			return entry;
		}

		public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
		{
			entry = entries.TryGetValue((section, key), out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
			return entry != null;
		}

		public void Save()
		{
			// Only bound entries are written, with a description line but none of the type,
			// default and range comments BepInEx adds, and keys read from disk but never bound are
			// lost, which BepInEx writes back.
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			var lines = new List<string>();
			foreach (var group in entries.Values.GroupBy(e => e.Definition.Section))
			{
				lines.Add($"[{group.Key}]");
				lines.Add("");
				foreach (ConfigEntryBase e in group)
				{
					lines.Add($"## {e.Description?.Description}");
					lines.Add($"{e.Definition.Key} = {e.Serialize()}");
					lines.Add("");
				}
			}
			File.WriteAllLines(ConfigFilePath, lines);
		}
	}
}
