// Host side of the online lobby: `lobby` opens RWF's private room and this client's human joins it
// from the keyboard; `start` readies the human, as the user would, and presses the room's Start
// button; `popup CHOICE | CHOICE` opens RWF's pop-up menu. `show` prints the room's clients with
// their properties, each character's slot, name, colour, ready flag and card face, and the match's
// name tags.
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
	private static LobbyCharacter human;

	public static void Open()
	{
		if (PrivateRoomHandler.instance == null) new GameObject("PrivateRoomHandler").AddComponent<PrivateRoomHandler>();
		PrivateRoomHandler.instance.Open();
		human ??= PrivateRoomHandler.instance.Join(new InputDevice("Keyboard"));
	}

	public static void Start()
	{
		PrivateRoomHandler room = PrivateRoomHandler.instance;
		if (human != null) human.ready = true;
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
