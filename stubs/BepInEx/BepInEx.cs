// Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin, Paths, ManualLogSource (each line
// printed as BepInEx prints it) and the chainloader that finds [BepInPlugin] classes and adds them
// to GameObjects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = new Version(Version);
		}

		public string GUID { get; }
		public string Name { get; }
		public Version Version { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInDependency : Attribute
	{
		[Flags]
		public enum DependencyFlags
		{
			HardDependency = 1,
			SoftDependency = 2,
		}

		/// <summary>
		/// The GUID and flags are dropped here, unlike BepInEx, which keeps them and skips a
		/// plug-in whose hard dependency is not loaded.
		/// </summary>
		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInProcess : Attribute
	{
		/// <summary>
		/// The name is dropped; BepInEx would skip the plug-in in other processes.
		/// </summary>
		public BepInProcess(string ProcessName)
		{
		}
	}

	public static class Paths
	{
		public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
		public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
			Info = new PluginInfo { Metadata = meta, Instance = this };
			Logger = new ManualLogSource(meta.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
		}

		public PluginInfo Info { get; }
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
	}

	public sealed class PluginInfo
	{
		public BepInPlugin Metadata { get; internal set; }
		public BaseUnityPlugin Instance { get; internal set; }
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

		/// <summary>Adds each [BepInPlugin] class among the types to a GameObject of its own (Awake
		/// runs then, Start on the first frame).</summary>
		public static void Start(IEnumerable<Type> types)
		{
			foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
			{
				BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
				// Each plug-in gets its own GameObject here, whereas BepInEx adds all plug-ins to
				// one shared manager object.
				var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
				PluginInfos[meta.GUID] = plugin.Info;
			}
		}
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		public ManualLogSource(string sourceName) => SourceName = sourceName;

		public string SourceName { get; }

		public static event Action<string> Written;

		private void Write(string level, object data)
		{
			string line = $"[{level,-7}:{SourceName}] {data}";
			Written?.Invoke(line);
		}

		public void LogInfo(object data) => Write("Info", data);
		public void LogWarning(object data) => Write("Warning", data);
		public void LogError(object data) => Write("Error", data);
	}
}
