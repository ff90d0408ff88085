// Stand-in for Photon (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon) with one client:
// offline mode or a room holding this client's player and the peers the host adds. RPC calls the
// named method on the view's object; custom properties are a Hashtable on each player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
	public class Hashtable : Dictionary<object, object>
	{
		public new object this[object key]
		{
			get => TryGetValue(key, out object value) ? value : null;
			set => base[key] = value;
		}
	}
}

namespace Photon.Realtime
{
	using ExitGames.Client.Photon;

	public class Player
	{
		public Player(int actorNumber, string nickName, bool isLocal)
		{
			ActorNumber = actorNumber;
			NickName = nickName;
			IsLocal = isLocal;
		}

		public int ActorNumber { get; }
		public string NickName { get; set; }
		public bool IsLocal { get; }
		public Hashtable CustomProperties { get; } = new Hashtable();

		public bool SetCustomProperties(Hashtable propertiesToSet)
		{
			foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
			return true;
		}
	}

	public class RoomInfo
	{
		protected byte playerCount;

		public byte PlayerCount => playerCount;
	}

	public class Room : RoomInfo
	{
		public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

		public new byte PlayerCount => (byte)Players.Count;

		public void AddPlayer(Player player)
		{
			Players[player.ActorNumber] = player;
			playerCount = (byte)Players.Count;
		}
	}
}

namespace Photon.Pun
{
	using Photon.Realtime;

	public enum RpcTarget
	{
		All,
	}

	public static class PhotonNetwork
	{
		public static bool OfflineMode { get; set; } = true;
		public static Player LocalPlayer { get; set; } = new Player(1, "Player", true);
		public static Room CurrentRoom { get; set; }
		public static Player[] PlayerListOthers =>
			CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.Where(p => p != LocalPlayer).ToArray();

		public static PhotonView GetPhotonView(int viewID) =>
			UnityEngine.Object.FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
	}

	public class PhotonView : MonoBehaviour
	{
		private static int nextViewId = 1;

		public int ViewID { get; set; } = nextViewId++;
		public Player Owner { get; set; } = PhotonNetwork.LocalPlayer;
		public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

		/// <summary>Calls the named method on this object's components; one client, so every target is this one.</summary>
		public void RPC(string methodName, RpcTarget target, params object[] parameters)
		{
			foreach (Component c in GetComponents<Component>())
			{
				MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (m != null && m.GetParameters().Length == parameters.Length)
				{
					m.Invoke(c, parameters);
					return;
				}
			}
			Debug.LogWarning($"RPC {methodName} found no method on {name}");
		}
	}
}
