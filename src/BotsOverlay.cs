/*
 * Draws a box in the bottom-left corner with bot key hints and short-lived messages from
 * OnlineBots. Update handles the offline B key and, once a second, checks whether a local
 * character-selection lobby exists. It stores that answer in localLobby, which both Update and
 * OnGUI read. Online room text takes priority over the offline hint, and any current message is
 * appended under either one.
 */
using RoundsBots.Logic;
using UnityEngine;

namespace RoundsBots
{
	internal sealed class BotsOverlay : MonoBehaviour
	{
		private const float LobbyCheckInterval = 1f;
		/// <summary>
		/// The box has a fixed pixel width, and its height is measured to fit the text.
		/// </summary>
		private const int Width = 380;

		private GUIStyle box;
		private float nextLobbyCheckAt;
		/// <summary>
		/// This can lag reality by up to one interval, so B may still work for a moment after
		/// leaving the lobby.
		/// </summary>
		private bool localLobby;

		// The lobby is looked up with FindObjectOfType once per interval, not every frame.
		private void Update()
		{
			// Offline, B in the local lobby has the game's assigner create an AI player; SetAI makes
			// it a bot. Keys are ignored while input is locked or the console is taking text.
			if (localLobby && Input.GetKeyDown(KeyCode.B) && !GameManager.lockInput && !DevConsole.isTyping)
				PlayerAssigner.instance.StartCoroutine(PlayerAssigner.instance.CreatePlayer(null, true));

			// With a check at t=10.0 the next one runs at 11.0. Unscaled time keeps the check
			// running while the game is paused or slowed.
			if (Time.unscaledTime < nextLobbyCheckAt)
				return;

			nextLobbyCheckAt = Time.unscaledTime + LobbyCheckInterval;
			localLobby = Photon.Pun.PhotonNetwork.OfflineMode && FindObjectOfType<CharacterSelectionInstance>() != null;
		}

		private void OnGUI()
		{
			string room = OnlineBots.RoomOpen ? RoomText() : (localLobby ? "BotsAI: B - add bot" : null);
			// A message is drawn only until MessageUntil, measured on the same unscaled clock.
			bool sent = OnlineBots.Message != null && Time.unscaledTime < OnlineBots.MessageUntil;

			if (room == null && !sent)
				return;

			// The style is built on the first draw, inside OnGUI where GUI.skin can be read, and
			// is then reused.
			if (box == null)
			{
				box = new GUIStyle(GUI.skin.box)
				{
					alignment = TextAnchor.UpperLeft,
					fontSize = 15,
					wordWrap = true,
					richText = true,
				};
			}

			string text = room ?? string.Empty;
			if (sent)
				text += (text.Length > 0 ? "\n\n" : string.Empty) + "<color=#ffd27f>" + OnlineBots.Message + "</color>";

			// Height is measured for the wrapped text at the fixed width, plus 8 px of padding.
			// The box sits 12 px from the left and bottom edges.
			float height = box.CalcHeight(new GUIContent(text), Width) + 8f;
			GUI.Box(new Rect(12f, Screen.height - height - 12f, Width, height), text, box);
		}

		private static string RoomText()
		{
			string bots = OnlineBots.BotsSummary.Length > 0 ? "\n<b>Bots:</b> " + OnlineBots.BotsSummary : string.Empty;
			// One character per PC is the human, so a limit of 3 shows "Bots: 1/2". The limit
			// never goes below 0.
			int limit = Mathf.Max(0, OnlineSolo.ConfiguredLimit - 1);
			string text = string.Format("<b>BotsAI</b>\nB - add bot (Bots: {0}/{1})   N - remove bot\n", OnlineBots.LocalBots.Length, limit)
				+ "1-4 - next color for bot #N   Shift+1-4 - previous color" + bots + "\n"
				+ string.Format("<size=12>Teams only in Team Deathmatch. Characters per PC: {0}</size>", OnlineSolo.ConfiguredLimit);

			string badRoster;
			if (!OnlineSolo.PeersCompatible(out badRoster))
				text += "\n<color=#ff6b6b>" + badRoster + "</color>";
			if (OnlineSolo.SoloUnavailableReason != null)
				text += "\n<color=#ff6b6b>" + OnlineSolo.SoloUnavailableReason + "</color>";

			return text;
		}
	}
}
