// Stand-in for the RWF lobby mod's characters: the per-client limits (RWFMod), a lobby character
// (a client's slot with its colour and ready flag), a client's characters kept as an array in its
// Photon player property "players", and the lobby character a spawned player was made from.
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;

namespace RWF
{
	public static class RWFMod
	{
		/// <summary>How many characters one client may bring into a private room.</summary>
		public static int MaxCharactersPerClient => 2;

		/// <summary>How many player colours (teams) there are.</summary>
		public static int MaxColorsHardLimit => 8;
	}

	/// <summary>One of a client's characters in the private room: slot (localID), colour and ready.</summary>
	public class LobbyCharacter
	{
		public Photon.Realtime.Player networkPlayer;
		public int colorID;
		public int localID;
		public bool ready;

		public LobbyCharacter(Photon.Realtime.Player networkPlayer, int colorID, int localID)
		{
			this.networkPlayer = networkPlayer;
			this.colorID = colorID;
			this.localID = localID;
		}

		public int uniqueID => networkPlayer.ActorNumber * 100 + localID;

		/// <summary>The client's name, numbered by slot when the client has more than one character.</summary>
		public string NickName =>
			(networkPlayer.GetProperty<LobbyCharacter[]>(PhotonPlayerExtensions.CharactersKey)?.Count(c => c != null) ?? 0) > 1
				? $"{networkPlayer.NickName} {localID + 1}"
				: networkPlayer.NickName;
	}

	public static class PhotonPlayerExtensions
	{
		public const string CharactersKey = "players";

		public static T GetProperty<T>(this Photon.Realtime.Player player, string key) =>
			player.CustomProperties[key] is T value ? value : default;

		public static void SetProperty(this Photon.Realtime.Player player, string key, object value) =>
			player.SetCustomProperties(new Hashtable { [key] = value });

		/// <summary>Puts the character in its slot of the client's characters.</summary>
		public static void SetCharacter(this Photon.Realtime.Player player, LobbyCharacter character)
		{
			LobbyCharacter[] characters = player.GetProperty<LobbyCharacter[]>(CharactersKey) ?? new LobbyCharacter[2];
			characters[character.localID] = character;
			player.SetProperty(CharactersKey, characters);
		}
	}

	/// <summary>What a spawned player was made from.</summary>
	public class PlayerAdditionalData
	{
		public LobbyCharacter character;
		public int localID;
	}

	public static class PlayerExtensions
	{
		private static readonly ConditionalWeakTable<global::Player, PlayerAdditionalData> Data = new ConditionalWeakTable<global::Player, PlayerAdditionalData>();

		public static PlayerAdditionalData GetAdditionalData(this global::Player player) => Data.GetOrCreateValue(player);
	}
}
