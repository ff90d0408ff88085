// Host side of the online lobby: `lobby` opens RWF's private room, and the scene's human players
// (or one human) join it as this client's characters, each with its own device; `start` readies
// the humans, as the user would, and presses the room's Start button; `popup CHOICE | CHOICE` opens
// RWF's pop-up menu. `show` prints the room's clients with their properties, each character's slot,
// name, colour, ready flag and card face, and the match's name tags.
using System;
using System.Collections.Generic;
using System.Linq;
using InControl;
using Photon.Pun;
using RWF;
using RWF.UI;
using UnityEngine;

internal static class OnlineRoom
{
	private static readonly List<LobbyCharacter> Humans = new List<LobbyCharacter>();

	public static void Open()
	{
		if (PrivateRoomHandler.instance == null) new GameObject("PrivateRoomHandler").AddComponent<PrivateRoomHandler>();
		PrivateRoomHandler.instance.Open();
		if (Humans.Count > 0) return;
		// The room's match spawns the players, so the scene's humans leave the arena for the room.
		Player[] players = PlayerManager.instance.players.Where(p => !Lobby.IsBot(p)).ToArray();
		foreach (Player player in players)
		{
			PlayerManager.instance.players.Remove(player);
			UnityEngine.Object.Destroy(player.gameObject);
		}
		for (int i = 0; i < Math.Max(1, players.Length); i++)
		{
			if (PrivateRoomHandler.instance.Join(new InputDevice("Device " + i)) is LobbyCharacter joined) Humans.Add(joined);
		}
	}

	public static void Start()
	{
		PrivateRoomHandler room = PrivateRoomHandler.instance;
		foreach (LobbyCharacter human in Humans) human.ready = true;
		if (room == null || !room.GameCanStart)
		{
			Console.WriteLine($"room: the game can't start ({room?.Status})");
			return;
		}
		Console.WriteLine($"room: starting with {room.PrivateRoomCharacters.Length} characters");
		room.StartGame();
	}

	public static void Popup(string text)
	{
		List<string> choices = text.Split('|').Select(c => c.Trim()).ToList();
		PopUpMenu menu = UnityEngine.Object.FindObjectOfType<PopUpMenu>() ?? new GameObject("PopUpMenu").AddComponent<PopUpMenu>();
		menu.Open(choices, choice => Console.WriteLine(FormattableString.Invariant($"popup: {choice} chosen t={Time.time:F2}")));
	}

	public static IEnumerable<string> Describe()
	{
		if (PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null) yield break;
		foreach (Photon.Realtime.Player client in PhotonNetwork.CurrentRoom.Players.Values)
		{
			IEnumerable<string> properties = client.CustomProperties.Where(p => !(p.Value is LobbyCharacter[]))
				.Select(p => $"{p.Key}={(p.Value is Array list ? string.Join(",", list.Cast<object>()) : p.Value)}");
			yield return $"room: client {client.NickName} {string.Join(" ", properties)}".TrimEnd();
		}
		PrivateRoomHandler room = PrivateRoomHandler.instance;
		if (room != null && room.IsOpen)
		{
			yield return $"room: {room.Status}";
			foreach (LobbyCharacter c in room.PrivateRoomCharacters)
			{
				GameObject card = VersusDisplay.instance.PlayerSelectorGO(c.uniqueID);
				string face = card != null ? card.GetComponentInChildren<CharacterCreatorItemEquipper>().face.ToString() : "no card";
				yield return $"room: slot {c.localID} of {c.networkPlayer.NickName} name={c.NickName} color={c.colorID} ready={c.ready} face={face}";
			}
		}
		foreach (Player p in PlayerManager.instance.players)
			yield return $"match: player {p.playerID} name={p.GetComponentInChildren<TMPro.TextMeshProUGUI>(true)?.text}";
	}
}
