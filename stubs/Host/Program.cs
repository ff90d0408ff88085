// The start: does the host's part. The BepInEx chainloader stand-in loads the plug-in, the game
// stand-in builds the scene from a scene file, and the Unity stand-in runs its frames at 60 a second.
// Usage: Host SCENE [--root DIR]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib.GameModes;
using UnboundLib.Utils.UI;
using UnityEngine;

internal static class Program
{
	private const float FrameSeconds = 1f / 60f;
	private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
	private static readonly Dictionary<int, Vector2> Spawns = new Dictionary<int, Vector2>();

	private static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: Host SCENE [--root DIR]");
			return 2;
		}
		int rootAt = Array.IndexOf(args, "--root");
		Paths.BepInExRootPath = Path.GetFullPath(rootAt >= 0 ? args[rootAt + 1] : "BepInEx");
		// Log lines go only to standard output here; BepInEx also writes them to its log file.
		ManualLogSource.Written += Console.WriteLine;
		UnityEngine.Debug.Logged += line => Console.WriteLine($"[Warning:Unity Log] {line}");

		var setup = new List<string[]>();
		var actions = new List<(float at, string[] words)>();
		var map = new List<string>();
		float runUntil = 0f;
		bool inMap = false;
		foreach (string raw in File.ReadAllLines(args[0]))
		{
			string line = raw.TrimEnd();
			if (inMap)
			{
				if (line.Trim() == "end") inMap = false;
				else map.Add(line);
				continue;
			}
			if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			switch (words[0])
			{
				case "map": inMap = true; break;
				case "at": actions.Add((float.Parse(words[1], Invariant), words.Skip(2).ToArray())); break;
				case "run": runUntil = float.Parse(words[1], Invariant); break;
				default: setup.Add(words); break;
			}
		}

		var modTypes = new List<Type>();
		foreach (string[] words in setup.Where(w => w[0] == "config" || w[0] == "mod"))
		{
			if (words[0] == "config") SetConfig("com.torneren.rounds.bots", words[1], words[2], string.Join(" ", words.Skip(3)));
			else modTypes.Add(Mods.Prepare(words[1], words.Skip(2).ToArray()));
		}
		foreach (string[] words in setup)
		{
			switch (words[0])
			{
				case "seed": UnityEngine.Random.InitState(int.Parse(words[1])); break;
				case "gamemode": GameModeManager.SetAllowTeams(words[1] == "teams"); break;
				case "online":
					PhotonNetwork.OfflineMode = false;
					PhotonNetwork.CurrentRoom = new Room();
					PhotonNetwork.CurrentRoom.AddPlayer(PhotonNetwork.LocalPlayer);
					break;
				case "peer":
					var peer = new Photon.Realtime.Player(PhotonNetwork.CurrentRoom.Players.Count + 1, words[1], false);
					if (words.Length > 3 && words[2] == "limit") peer.CustomProperties["rbMaxChars"] = int.Parse(words[3]);
					PhotonNetwork.CurrentRoom.AddPlayer(peer);
					break;
			}
		}

		var game = new GameObject("Game");
		game.AddComponent<PlayerManager>();
		game.AddComponent<MapManager>();
		game.AddComponent<PlayerAssigner>();
		game.AddComponent<CharacterCreatorHandler>();
		new GameObject("CardChoice").AddComponent<CardChoice>();
		new GameObject("CardBarHandler").AddComponent<CardBarHandler>();
		new GameObject("CardChoiceVisuals").AddComponent<CardChoiceVisuals>();

		// Only RoundsBots.dll beside the host is loaded, plus the mod types from the scene,
		// instead of every assembly BepInEx finds under its plugins folder.
		var assemblies = new[] { Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RoundsBots.dll")) };
		Chainloader.Start(assemblies.SelectMany(a => a.GetTypes()).Concat(modTypes));

		BuildMap(map);
		foreach (string[] words in setup)
		{
			if (words[0] == "player") AddPlayer(words);
			else if (words[0] == "gun") SetGun(words);
		}

		actions = actions.OrderBy(a => a.at).ToList();
		int next = 0;
		while (Time.time < runUntil - FrameSeconds / 2f)
		{
			while (next < actions.Count && actions[next].at <= Time.time + FrameSeconds / 2f)
				Do(actions[next++].words);
			// Each frame moves time on by exactly one sixtieth of a second whatever the wall clock
			// does, unlike a Unity player, whose Time.deltaTime follows real frame times.
			FrameLoop.Frame(FrameSeconds);
		}
		Show();
		return 0;
	}

	/// <summary>Sets a value in a plug-in's cfg file, as a user editing it would.</summary>
	internal static void SetConfig(string guid, string section, string key, string value)
	{
		string path = Path.Combine(Paths.ConfigPath, guid + ".cfg");
		Directory.CreateDirectory(Paths.ConfigPath);
		var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
		int at = lines.IndexOf($"[{section}]");
		if (at < 0)
		{
			lines.Add($"[{section}]");
			at = lines.Count - 1;
		}
		int end = lines.FindIndex(at + 1, l => l.StartsWith("["));
		if (end < 0) end = lines.Count;
		int old = lines.FindIndex(at + 1, end - at - 1, l => l.Split('=')[0].Trim() == key);
		if (old >= 0) lines[old] = $"{key} = {value}";
		else lines.Insert(at + 1, $"{key} = {value}");
		File.WriteAllLines(path, lines);
	}

	/// <summary>One character a 1x1 cell, the block centred on (0,0), cells on whole units.</summary>
	private static void BuildMap(List<string> rows)
	{
		var mapObject = new GameObject("Map");
		MapManager.instance.currentMap = new MapWrapper { Map = mapObject.AddComponent<Map>(), Scene = new UnityEngine.SceneManagement.Scene { name = "SceneMap" } };
		int width = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
		for (int r = 0; r < rows.Count; r++)
		{
			for (int c = 0; c < rows[r].Length; c++)
			{
				char cell = rows[r][c];
				var at = new Vector2(c - width / 2 + 0.5f, rows.Count / 2 - r - 0.5f);
				if (char.IsDigit(cell))
				{
					Spawns[cell - '0'] = at;
					var spawn = new GameObject($"Spawn {cell}").AddComponent<SpawnPoint>();
					spawn.ID = cell - '0';
					spawn.transform.SetParent(mapObject.transform);
					spawn.transform.position = at;
					continue;
				}
				string name = cell switch { '#' => "Wall", 'D' => "Box", 'M' => "MovableBox", 'S' => "Saw", _ => null };
				if (name == null) continue;
				var go = new GameObject(name);
				go.transform.SetParent(mapObject.transform);
				go.transform.position = at;
				var box = go.AddComponent<BoxCollider2D>();
				if (cell == 'D') go.AddComponent<Damagable>();
				if (cell == 'M') go.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Dynamic;
				if (cell == 'S')
				{
					box.isTrigger = true;
					go.AddComponent<Saw>();
				}
			}
		}
	}

	private static string Option(string[] words, string name) =>
		Array.IndexOf(words, name) is int i && i >= 0 && i + 1 < words.Length ? words[i + 1] : null;

	private static float Number(string text) => float.Parse(text, Invariant);

	private static Player PlayerById(string id) => PlayerManager.instance.players.First(p => p.playerID == int.Parse(id));

	/// <summary>player ID human|bot [team T] [hp N] [jumps N]</summary>
	private static void AddPlayer(string[] words)
	{
		int id = int.Parse(words[1]);
		string team = Option(words, "team");
		Player player = PlayerAssigner.Build(id, team != null ? int.Parse(team) : id, PhotonNetwork.LocalPlayer);
		player.transform.position = Spawns.TryGetValue(id, out Vector2 at) ? at : Vector2.zero;
		if (Option(words, "hp") is string hp) player.data.health = player.data.maxHealth = Number(hp);
		if (Option(words, "jumps") is string jumps) player.data.jumps = player.data.currentJumps = int.Parse(jumps);
		if (words[2] == "bot") player.data.SetAI();
	}

	/// <summary>gun ID [speed V] [gravity G] [drag D] [reflects N] [drill M] [homing] [reloading S]</summary>
	private static void SetGun(string[] words)
	{
		Gun gun = PlayerById(words[1]).data.weaponHandler.gun;
		MoveTransform bullet = gun.projectiles[0].objectToSpawn.GetComponent<MoveTransform>();
		if (Option(words, "speed") is string speed) bullet.localForce = new Vector3(Number(speed), 0f, 0f);
		if (Option(words, "gravity") is string gravity) bullet.gravity = Number(gravity);
		if (Option(words, "drag") is string drag) gun.drag = Number(drag);
		if (Option(words, "reflects") is string reflects) gun.reflects = int.Parse(reflects);
		var spawns = new List<ObjectsToSpawn>();
		if (Option(words, "drill") is string drill)
		{
			var carrier = new GameObject("Drill");
			carrier.AddComponent<RayHitDrill>().metersOfDrilling = Number(drill);
			carrier.SetActive(false);
			spawns.Add(new ObjectsToSpawn { AddToProjectile = carrier });
		}
		if (words.Contains("homing"))
		{
			var carrier = new GameObject("Homing");
			carrier.AddComponent<Homing>();
			carrier.SetActive(false);
			spawns.Add(new ObjectsToSpawn { AddToProjectile = carrier });
		}
		gun.objectsToSpawn = spawns.ToArray();
		if (Option(words, "reloading") is string reload) gun.GetComponentInChildren<GunAmmo>().StartReload(Number(reload));
	}

	private static void Do(string[] words)
	{
		switch (words[0])
		{
			case "key":
				string key = words[1];
				if (key.StartsWith("Shift+"))
				{
					Input.Press(KeyCode.LeftShift);
					key = key.Substring("Shift+".Length);
				}
				Input.Press(Enum.Parse<KeyCode>(key));
				break;
			case "hook":
				GameModeManager.TriggerHook(words[1]);
				break;
			case "offer":
				bool team = words[1] == "team";
				Offer(int.Parse(words[team ? 2 : 1]), string.Join(" ", words.Skip(team ? 3 : 2)), team ? PickerType.Team : PickerType.Player);
				break;
			case "damage":
				Player victim = PlayerById(words[1]);
				Player from = Option(words, "from") is string source ? PlayerById(source) : null;
				victim.data.healthHandler.DoDamage(Vector2.up * Number(words[2]), victim.transform.position, Color.white,
					from != null ? from.data.weaponHandler.gun.gameObject : null, from);
				break;
			case "bullet":
				var go = new GameObject("Bullet");
				go.transform.position = new Vector2(Number(words[1]), Number(words[2]));
				var move = go.AddComponent<MoveTransform>();
				move.gravity = 0f;
				move.velocity = new Vector2(Number(words[3]), Number(words[4]));
				var shot = go.AddComponent<ProjectileHit>();
				shot.ownPlayer = PlayerById(Option(words, "owner"));
				shot.ownWeapon = shot.ownPlayer.data.weaponHandler.gun.gameObject;
				break;
			case "move":
				PlayerById(words[1]).transform.position = new Vector2(Number(words[2]), Number(words[3]));
				break;
			case "lobby":
				Lobby.Open();
				break;
			case "start":
				Lobby.Start();
				break;
			case "popup":
				OnlineRoom.Popup(string.Join(" ", words.Skip(1)));
				break;
			case "menu":
				Menu(words.Skip(1).ToArray());
				break;
			case "show":
				Show();
				break;
			default:
				Console.WriteLine($"host: unknown action {words[0]}");
				break;
		}
	}

	/// <summary>offer [team] PICKER CARD [stat=value ...] | CARD ...</summary>
	private static void Offer(int picker, string text, PickerType type)
	{
		var cards = new List<GameObject>();
		foreach (string part in text.Split('|'))
		{
			string[] words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string name = string.Join(" ", words.TakeWhile(w => !w.Contains('=')));
			var card = new GameObject(name);
			card.AddComponent<PhotonView>();
			var info = card.AddComponent<CardInfo>();
			info.cardName = name.StartsWith("__") ? name.Substring(name.IndexOf("__", 2) + 2) : name;
			Gun gun = null;
			CharacterStatModifiers stats = null;
			Block block = null;
			foreach (string[] pair in words.SkipWhile(w => !w.Contains('=')).Select(w => w.Split('=')))
			{
				string value = pair[1];
				switch (pair[0])
				{
					case "rarity": info.rarity = Enum.Parse<CardInfo.Rarity>(value, true); break;
					case "category": info.categories = new[] { new CardCategory { name = value } }; break;
					case "damage": (gun ??= card.AddComponent<Gun>()).damage = Number(value); break;
					case "attackSpeed": (gun ??= card.AddComponent<Gun>()).attackSpeed = Number(value); break;
					case "reloadTime": (gun ??= card.AddComponent<Gun>()).reloadTime = Number(value); break;
					case "ammo": (gun ??= card.AddComponent<Gun>()).ammo = int.Parse(value); break;
					case "projectiles": (gun ??= card.AddComponent<Gun>()).numberOfProjectiles = int.Parse(value); break;
					case "reflects": (gun ??= card.AddComponent<Gun>()).reflects = int.Parse(value); break;
					case "health": (stats ??= card.AddComponent<CharacterStatModifiers>()).health = Number(value); break;
					case "speed": (stats ??= card.AddComponent<CharacterStatModifiers>()).movementSpeed = Number(value); break;
					case "lifeSteal": (stats ??= card.AddComponent<CharacterStatModifiers>()).lifeSteal = Number(value); break;
					case "regen": (stats ??= card.AddComponent<CharacterStatModifiers>()).regen = Number(value); break;
					case "respawns": (stats ??= card.AddComponent<CharacterStatModifiers>()).respawns = int.Parse(value); break;
					case "blockCooldown": (block ??= card.AddComponent<Block>()).cdMultiplier = Number(value); break;
					case "blocks": (block ??= card.AddComponent<Block>()).additionalBlocks = int.Parse(value); break;
				}
			}
			cards.Add(card);
		}
		CardChoice.instance.Offer(picker, cards, type);
	}

	/// <summary>menu prints the controls; menu LABEL VALUE sets the one whose label starts with LABEL.</summary>
	private static void Menu(string[] words)
	{
		if (MenuHandler.Controls.Count == 0)
		{
			foreach (var (name, build) in UnboundLib.Unbound.Menus) build(new GameObject(name));
		}
		if (words.Length == 0)
		{
			foreach (MenuControl control in MenuHandler.Controls)
				Console.WriteLine($"menu {control.Kind}: {control.Label()} {control.Shown()}".TrimEnd());
			return;
		}
		string label = string.Join(" ", words.Take(words.Length - 1));
		MenuControl found = MenuHandler.Controls.FirstOrDefault(c => c.Set != null && c.Label().StartsWith(label, StringComparison.OrdinalIgnoreCase));
		if (found == null) Console.WriteLine($"menu: no control {label}");
		else found.Set(words[words.Length - 1]);
	}

	private static void Show()
	{
		Console.WriteLine(FormattableString.Invariant($"show t={Time.time:F2}"));
		foreach (Player p in PlayerManager.instance.players)
		{
			CharacterData d = p.data;
			GeneralInput i = d.input;
			Vector2 pos = p.transform.position;
			string kind = Lobby.IsBot(p) ? "bot" : "human";
			Console.WriteLine(FormattableString.Invariant(
				$"player {p.playerID} team={p.teamID} {kind} pos=({pos.x:F1},{pos.y:F1}) hp={d.health:F0}/{d.maxHealth:F0} dead={d.dead} playing={d.isPlaying} ") +
				FormattableString.Invariant($"input=(move={i.direction.x:F0} aim=({i.aimDirection.x:F2},{i.aimDirection.y:F2}) jump={i.jumpIsPressed} shoot={i.shootIsPressed} block={i.shieldWasPressed}) ") +
				$"face={p.GetComponent<CharacterCreatorItemEquipper>().face} cards=[{string.Join(", ", d.currentCards.Select(c => c.cardName))}]");
		}
		foreach (string line in Lobby.Describe()) Console.WriteLine(line);
		foreach (string line in OnlineRoom.Describe()) Console.WriteLine(line);
		foreach (CardBar bar in UnityEngine.Object.FindObjectsOfType<CardBar>())
			Console.WriteLine($"{bar.name}: [{string.Join(", ", Enumerable.Range(0, bar.transform.childCount).Select(i => bar.transform.GetChild(i).name))}]");
		foreach (string text in GUI.Drawn) Console.WriteLine("overlay: " + text.Replace("\n", " | "));
	}
}
