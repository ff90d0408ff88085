// Stand-in for the RWF lobby mod's private room: the handler (local input devices joining as this
// client's characters, ready states, whether the game can start, and the Start button that loads
// the map and spawns a player for every character through the game's PlayerAssigner), and the
// display that keeps one selector card per character, whose view changes the character's colour.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using InControl;
using Photon.Pun;
using RWF.UI;
using UnityEngine;

namespace RWF
{
	public class PrivateRoomHandler : MonoBehaviour
	{
		public static PrivateRoomHandler instance;

		/// <summary>This client's characters by slot: the input device each one plays with.</summary>
		private Dictionary<int, InputDevice> devicesToUse = new Dictionary<int, InputDevice>();

		public bool IsOpen { get; private set; }

		/// <summary>Set once the Start button is pressed: the characters can no longer change.</summary>
		public bool lockReadies { get; private set; }

		/// <summary>The room's header: what it waits for.</summary>
		public string Status { get; private set; } = "";

		public LobbyCharacter[] PrivateRoomCharacters =>
			PhotonNetwork.CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber)
				.SelectMany(p => p.GetProperty<LobbyCharacter[]>(PhotonPlayerExtensions.CharactersKey) ?? System.Array.Empty<LobbyCharacter>())
				.Where(c => c != null).ToArray();

		/// <summary>Two clients or more, every character ready, and at least two colours.</summary>
		public bool GameCanStart
		{
			get
			{
				LobbyCharacter[] characters = PrivateRoomCharacters;
				return !lockReadies && PhotonNetwork.CurrentRoom.PlayerCount > 1 && characters.All(c => c.ready)
					&& characters.Select(c => c.colorID).Distinct().Count() > 1;
			}
		}

		private void Awake() => instance = this;

		public void Open()
		{
			IsOpen = true;
			lockReadies = false;
			if (VersusDisplay.instance == null) new GameObject("VersusDisplay").AddComponent<VersusDisplay>();
		}

		/// <summary>A local input device joins as this client's next character, up to the per-client
		/// limit, with the first colour nobody uses.</summary>
		public LobbyCharacter Join(InputDevice device)
		{
			int localID = Enumerable.Range(0, RWFMod.MaxCharactersPerClient).FirstOrDefault(id => !devicesToUse.ContainsKey(id), -1);
			if (localID < 0) return null;
			int[] used = PrivateRoomCharacters.Select(c => c.colorID).ToArray();
			int color = Enumerable.Range(0, RWFMod.MaxColorsHardLimit).FirstOrDefault(c => !used.Contains(c));
			devicesToUse[localID] = device;
			var character = new LobbyCharacter(PhotonNetwork.LocalPlayer, color, localID);
			PhotonNetwork.LocalPlayer.SetCharacter(character);
			return character;
		}

		/// <summary>This client's character leaves the room.</summary>
		public IEnumerator RemovePlayer(LobbyCharacter character)
		{
			var characters = (LobbyCharacter[])character.networkPlayer.GetProperty<LobbyCharacter[]>(PhotonPlayerExtensions.CharactersKey).Clone();
			characters[character.localID] = null;
			character.networkPlayer.SetProperty(PhotonPlayerExtensions.CharactersKey, characters);
			devicesToUse.Remove(character.localID);
			yield break;
		}

		private void Update()
		{
			if (!IsOpen) return;
			Status = PhotonNetwork.CurrentRoom.PlayerCount < 2 ? "WAITING FOR PLAYERS" : GameCanStart ? "READY" : "WAITING FOR READY";
		}

		/// <summary>The Start button.</summary>
		public void StartGame()
		{
			if (GameCanStart) StartCoroutine(StartMatch());
		}

		/// <summary>Loads the map, then spawns a player for every character, each client's in slot order,
		/// its team the character's colour, and closes the room.</summary>
		private IEnumerator StartMatch()
		{
			lockReadies = true;
			yield return MapManager.instance.LoadLevel(MapManager.instance.currentLevelID);
			foreach (LobbyCharacter character in PrivateRoomCharacters)
			{
				int id = PlayerManager.instance.players.Count;
				Player player = PlayerAssigner.Build(id, character.colorID, character.networkPlayer);
				SpawnPoint spawn = MapManager.instance.GetSpawnPoints()?.FirstOrDefault(s => s.ID == id);
				if (spawn != null) player.transform.position = spawn.transform.position;
				PlayerAdditionalData data = player.GetAdditionalData();
				data.character = character;
				data.localID = character.localID;
				if (character.networkPlayer.IsLocal)
				{
					player.data.playerActions = PlayerActions.CreateWithControllerBindings();
					player.data.playerActions.Device = devicesToUse[character.localID];
				}
				PlayerFace face = CharacterCreatorHandler.instance.selectedPlayerFaces[character.localID];
				player.data.view.RPC("RPCA_SetFace", RpcTarget.All, face.eyeID, face.eyeOffset, face.mouthID, face.mouthOffset,
					face.detailID, face.detailOffset, face.detail2ID, face.detail2Offset);
			}
			IsOpen = false;
		}
	}

	/// <summary>The room's cards: one selector per character, made once for each character's id.</summary>
	public class VersusDisplay : MonoBehaviour
	{
		public static VersusDisplay instance;

		private Dictionary<int, GameObject> _playerSelectorGOs = new Dictionary<int, GameObject>();
		private List<int> _playerSelectorGOsCreated = new List<int>();

		private void Awake() => instance = this;

		public GameObject PlayerSelectorGO(int uniqueID) => _playerSelectorGOs.TryGetValue(uniqueID, out GameObject card) ? card : null;

		private void Update()
		{
			PrivateRoomHandler room = PrivateRoomHandler.instance;
			LobbyCharacter[] characters = room != null && room.IsOpen ? room.PrivateRoomCharacters : new LobbyCharacter[0];
			foreach (LobbyCharacter character in characters.Where(c => !_playerSelectorGOsCreated.Contains(c.uniqueID)))
			{
				_playerSelectorGOsCreated.Add(character.uniqueID);
				_playerSelectorGOs[character.uniqueID] = MakeCard(character);
			}
			foreach (int gone in _playerSelectorGOs.Keys.Where(id => characters.All(c => c.uniqueID != id)).ToArray())
			{
				Destroy(_playerSelectorGOs[gone]);
				_playerSelectorGOs.Remove(gone);
			}
		}

		/// <summary>A card with the owner's view and the face the owner chose for that slot.</summary>
		private static GameObject MakeCard(LobbyCharacter character)
		{
			var card = new GameObject($"PlayerSelector {character.uniqueID}");
			card.AddComponent<PhotonView>().Owner = character.networkPlayer;
			card.AddComponent<PrivateRoomCharacterSelectionInstance>().currentPlayer = character;
			var portrait = new GameObject("Face");
			portrait.transform.SetParent(card.transform);
			PlayerFace face = CharacterCreatorHandler.instance.selectedPlayerFaces[character.localID];
			portrait.AddComponent<CharacterCreatorItemEquipper>().RPCA_SetFace(face.eyeID, face.eyeOffset, face.mouthID, face.mouthOffset,
				face.detailID, face.detailOffset, face.detail2ID, face.detail2Offset);
			return card;
		}
	}
}

namespace RWF.UI
{
	/// <summary>A character's card in the private room.</summary>
	public class PrivateRoomCharacterSelectionInstance : MonoBehaviour
	{
		public LobbyCharacter currentPlayer { get; internal set; }

		/// <summary>The character takes the new colour (its team) and must ready again.</summary>
		public void RPCA_ChangeTeam(int colorID)
		{
			currentPlayer.colorID = colorID;
			currentPlayer.ready = false;
			currentPlayer.networkPlayer.SetCharacter(currentPlayer);
		}
	}
}
