// Host side of the lobby: offline, the game's local character selection (a slot per player);
// `start` readies the humans, as the user would, and starts the match once every slot is ready,
// each player on the map's spawn point of its id.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class Lobby
{
	public static void Open()
	{
		if (!Photon.Pun.PhotonNetwork.OfflineMode) { OnlineRoom.Open(); return; }
		foreach (Player player in PlayerManager.instance.players)
		{
			player.data.isPlaying = false;
			new GameObject("CharacterSelectionInstance").AddComponent<CharacterSelectionInstance>().currentPlayer = player;
		}
		if (PlayerManager.instance.players.Count == 0)
			new GameObject("CharacterSelectionInstance").AddComponent<CharacterSelectionInstance>();
	}

	public static void Start()
	{
		if (!Photon.Pun.PhotonNetwork.OfflineMode) { OnlineRoom.Start(); return; }
		CharacterSelectionInstance[] slots = UnityEngine.Object.FindObjectsOfType<CharacterSelectionInstance>();
		foreach (CharacterSelectionInstance slot in slots.Where(s => s.currentPlayer != null && !IsBot(s.currentPlayer)))
			slot.ReadyUp();
		if (slots.Any(s => s.currentPlayer != null && !s.isReady))
		{
			Console.WriteLine("lobby: not every player is ready");
			return;
		}
		foreach (CharacterSelectionInstance slot in slots) UnityEngine.Object.Destroy(slot.gameObject);
		foreach (Player player in PlayerManager.instance.players)
		{
			player.data.isPlaying = true;
			SpawnPoint spawn = MapManager.instance.GetSpawnPoints()?.FirstOrDefault(s => s.ID == player.playerID);
			if (spawn != null) player.transform.position = spawn.transform.position;
		}
		Console.WriteLine($"lobby: match started with {PlayerManager.instance.players.Count} players");
	}

	public static IEnumerable<string> Describe() =>
		UnityEngine.Object.FindObjectsOfType<CharacterSelectionInstance>().Where(s => s.currentPlayer != null)
			.Select(s => $"lobby: player {s.currentPlayer.playerID} {(IsBot(s.currentPlayer) ? "bot" : "human")} ready={s.isReady}");

	internal static bool IsBot(Player player) => player.GetComponents<MonoBehaviour>().Any(b => b.GetType().Name == "BotBrain");
}
