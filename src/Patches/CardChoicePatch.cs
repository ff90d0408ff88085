/*
 * Drives a locally owned bot's card pick on the card-choice screen, and logs offers and picks.
 * Each DoPlayerSelect call goes through a prefix. When the current pickers are not all bots with
 * at least one owned here, the prefix disarms, logs the offer once and lets the original run.
 * Otherwise it arms once per offer by scoring every card and drawing an index, moves the highlight
 * across the slots frame by frame, and finally commits through Pick. The static fields carry that
 * single armed choice across frames, and a second prefix on Pick writes each pick to the bot log.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using RoundsBots.Logic;
using UnityEngine;

namespace RoundsBots.Patches
{
	/// <summary>A bot's card choice is replaced: a change in the offer restarts its choice, and instead
	/// of jumping straight to its chosen card it browses every slot first — so the screen shows it looking
	/// the cards over (BrowseStepSeconds per card, then CardPickDelay more before it commits).</summary>
	[HarmonyPatch(typeof(CardChoice), nameof(CardChoice.DoPlayerSelect))]
	static class CardChoiceBotPickPatch
	{
		private const float BrowseStepSeconds = 0.3f;

		/// <summary>
		/// Reflected accessors for private CardChoice fields, so they can be read and written
		/// without changing the game's type.
		/// </summary>
		private static readonly AccessTools.FieldRef<CardChoice, List<GameObject>> SpawnedCards =
			AccessTools.FieldRefAccess<CardChoice, List<GameObject>>("spawnedCards");
		private static readonly AccessTools.FieldRef<CardChoice, bool> IsPlaying =
			AccessTools.FieldRefAccess<CardChoice, bool>("isPlaying");
		private static readonly AccessTools.FieldRef<CardChoice, int> CurrentlySelectedCard =
			AccessTools.FieldRefAccess<CardChoice, int>("currentlySelectedCard");
		private static readonly AccessTools.FieldRef<CardChoice, PickerType> CurrentPickerType =
			AccessTools.FieldRefAccess<CardChoice, PickerType>("pickerType");

		/// <summary>
		/// The armed state stays valid while the same list instance with the same count is on
		/// offer; armedAt, browseUntil and pickAt are Time.unscaledTime stamps.
		/// </summary>
		private static bool armed;
		private static float armedAt, browseUntil, pickAt;
		private static int chosenIndex;
		private static List<GameObject> armedCards;
		private static int armedCardCount;
		/// <summary>
		/// Reference and count of the last human offer written out, so the same offer is not logged
		/// on every frame.
		/// </summary>
		private static List<GameObject> loggedHumanCards;
		private static int loggedHumanCount;

		private static bool Prefix(CardChoice __instance)
		{
			var cards = SpawnedCards(__instance);
			if (!IsBotPickReady(__instance, cards))
			{
				// Dropping the arm here means the next time the bot is ready, it scores the cards
				// again from scratch.
				armed = false;
				LogHumanOffer(__instance, cards);
				return true;
			}

			// The offer counts as new if the list is a different object or its length changed;
			// either one re-scores the cards and restarts the browse timer.
			if (!armed || cards != armedCards || armedCardCount != cards.Count)
				Arm(cards, GetPickers(__instance.pickrID, CurrentPickerType(__instance)));

			float now = Time.unscaledTime;
			// While browsing, the slot index grows by one every 0.3 s: with armedAt=10 and
			// now=10.7, (0.7/0.3)=2.33 gives slot 2. The clamp keeps the last slot held until
			// browseUntil, after which the chosen slot stays highlighted during the delay.
			CurrentlySelectedCard(__instance) = now < browseUntil
				? Mathf.Clamp((int)((now - armedAt) / BrowseStepSeconds), 0, cards.Count - 1)
				: chosenIndex;
			// Returning true lets the original DoPlayerSelect keep running until the pick is due.
			if (now < pickAt)
				return true;

			var pick = cards[chosenIndex];
			armed = false;
			Plugin.Log.LogInfo($"Bot (picker {__instance.pickrID}) picks card: {pick.GetComponent<CardInfo>()?.cardName}");
			// Pick runs while pickrID still holds the bot's id, so the Pick log patch can see who
			// picked. Clearing it afterwards and returning false skips the original for this call.
			__instance.Pick(pick, false);
			__instance.pickrID = -1;
			return false;
		}

		/// <summary>Logs every offer a human gets, once per offer, with the score the bot would give each
		/// card, both to the log and to human_cards.txt.</summary>
		private static void LogHumanOffer(CardChoice choice, List<GameObject> cards)
		{
			// Uses the same guards as IsBotPickReady, plus the once-per-offer check on list
			// reference and count.
			if (choice.pickrID == -1 || IsPlaying(choice) || cards == null || cards.Count == 0
			    || cards.Any(c => c == null)
			    || (loggedHumanCards == cards && loggedHumanCount == cards.Count))
				return;
			loggedHumanCards = cards;
			loggedHumanCount = cards.Count;
			try
			{
				var sb = new System.Text.StringBuilder();
				sb.AppendLine($"picker={choice.pickrID} time={Time.unscaledTime:F1} cards={cards.Count} (індекс 0 — крайня ліва; D/стрілка вправо — наступна)");
				for (int i = 0; i < cards.Count; i++)
				{
					var info = cards[i].GetComponent<CardInfo>();
					var pickers = GetPickers(choice.pickrID, CurrentPickerType(choice));
					// Each card is scored with the same ScoreCard the bot uses, so the log shows
					// what the bot would have rated a human's options.
					float botScore = ScoreCard(cards[i],
						CountCloseRangeCards(pickers), OwnedRoles(pickers), pickers);
					var stats = info?.cardStats == null ? ""
						: string.Join("; ", info.cardStats.Where(st => st != null).Select(st => $"{st.amount} {st.stat}"));
					sb.AppendLine($"{i}: {info?.cardName} [{info?.rarity}] mod={CardOrigin.Parse(cards[i].name)} score={botScore:0.00} | {info?.cardDestription} | {stats}");
				}
				Plugin.Log.LogInfo("Human offered cards:" + System.Environment.NewLine + sb);
				var folder = InputRecorder.Folder;
				Directory.CreateDirectory(folder);
				// The file is appended across offers; the folder is created first in case it does
				// not exist yet.
				File.AppendAllText(Path.Combine(folder, "human_cards.txt"), sb + System.Environment.NewLine);
			}
			catch (System.Exception e) { Plugin.Log.LogWarning("Human card log failed: " + e.Message); }
		}

		private static bool IsBotPickReady(CardChoice choice, List<GameObject> cards)
		{
			if (choice.pickrID == -1 || IsPlaying(choice) || cards == null || cards.Count == 0 || cards.Any(c => c == null))
				return false;

			var pickers = GetPickers(choice.pickrID, CurrentPickerType(choice));
			// An empty picker set never counts as a bot pick, and at least one picker must be
			// owned by this client so that only one machine commits the choice.
			return pickers.Length > 0 && pickers.All(BotBrain.IsBot) && pickers.Any(p => p.data.view.IsMine);
		}

		private static Player[] GetPickers(int pickerId, PickerType pickerType)
		{
			var pm = PlayerManager.instance;
			// In team mode the id is a team, and a null team lookup becomes an empty array;
			// otherwise it matches a single player by playerID.
			return pickerType == PickerType.Team
				? pm.GetPlayersInTeam(pickerId) ?? new Player[0]
				: pm.players.Where(p => p != null && p.playerID == pickerId).ToArray();
		}

		private static int CountCloseRangeCards(IEnumerable<Player> players) =>
			players.Where(p => p != null && p.data != null && p.data.currentCards != null)
				.SelectMany(p => p.data.currentCards)
				.Count(c => c != null && CardKnowledge.TryGet(c.cardName, out var k) && k.CloseRange);

		private static List<CardRole> OwnedRoles(IEnumerable<Player> players) =>
			players.Where(p => p != null && p.data != null && p.data.currentCards != null)
				.SelectMany(p => p.data.currentCards).Where(c => c != null)
				.Select(c => CardScoring.RoleOf(FeaturesOf(c.gameObject))).ToList();

		private static CardFeatures FeaturesOf(GameObject card)
		{
			// Features from the knowledge base are preferred; a card without an entry, or whose
			// entry has no features, is read from its components.
			return CardKnowledge.TryGet(card.GetComponent<CardInfo>()?.cardName, out var k) && k.Features != null
				? k.Features
				: CardFeatureReader.Read(card);
		}

		private static int OwnedCopies(IEnumerable<Player> players, string cardName) =>
			players.Where(p => p != null && p.data != null && p.data.currentCards != null)
				.SelectMany(p => p.data.currentCards)
				.Count(c => c != null && c.cardName == cardName);

		private static float ScoreCard(GameObject card, int ownCloseRange, List<CardRole> owned, Player[] pickers)
		{
			var features = FeaturesOf(card);
			string name = card.GetComponent<CardInfo>()?.cardName;
			// The score is the base feature score plus adjustments for close-range count,
			// self-damage, origin, role balance, duplicates and synergy. A card in a not-for-bots
			// category, whether listed as a category or as a blacklisted one, loses 100, which in
			// practice rules it out.
			return CardScoring.Score(features)
			       + CardKnowledge.Adjustment(name, ownCloseRange, GameRules.SelfDamageEnabled)
			       + CardKnowledge.OriginAdjustment(CardOrigin.Parse(card.name), name)
			       + CardScoring.BalanceAdjustment(CardScoring.RoleOf(features), owned)
			       + CardKnowledge.DuplicateAdjustment(name, OwnedCopies(pickers, name))
			       + CardSynergy.Adjustment(name, OwnedCardNames(pickers))
			       + (CardSynergy.IsNotForBots(CategoryNames(card.GetComponent<CardInfo>())) ? -100f : 0f);
		}

		private static IEnumerable<string> CategoryNames(CardInfo info)
		{
			if (info == null)
				return Enumerable.Empty<string>();
			return (info.categories ?? new CardCategory[0])
				.Concat(info.blacklistedCategories ?? new CardCategory[0])
				.Where(c => c != null)
				.Select(c => c.name);
		}

		private static IEnumerable<string> OwnedCardNames(Player[] pickers) =>
			pickers.Where(p => p != null && p.data != null && p.data.currentCards != null)
				.SelectMany(p => p.data.currentCards)
				.Where(c => c != null)
				.Select(c => c.cardName);

		private static void Arm(List<GameObject> cards, Player[] pickers)
		{
			var settings = Plugin.Settings;
			int ownCloseRange = CountCloseRangeCards(pickers);
			var owned = OwnedRoles(pickers);
			// Scores and noise are built in card order, so index i in each array refers to the
			// same slot.
			var scores = cards.Select(c => ScoreCard(c, ownCloseRange, owned, pickers)).ToArray();
			var noise = cards.Select(_ => Random.value).ToArray();
			// The clamp keeps any index ChooseIndex returns inside the offer before it is used to
			// index cards.
			chosenIndex = Mathf.Clamp(CardScoring.ChooseIndex(scores, noise, settings.CardRandomness), 0, cards.Count - 1);
			armedAt = Time.unscaledTime;
			// The browse takes one step per card: 4 cards give 1.2 s, and then the configured
			// CardPickDelay passes before the pick.
			browseUntil = armedAt + cards.Count * BrowseStepSeconds;
			pickAt = browseUntil + Plugin.CardPickDelay.Value;
			var scoreLine = string.Join(", ",
				cards.Select((c, i) => $"{(i == chosenIndex ? "*" : "")}{c.GetComponent<CardInfo>()?.cardName}={scores[i]:0.00}"));
			Plugin.Log.LogInfo($"Bot evaluates {cards.Count} cards: {scoreLine}");
			armedCards = cards;
			armedCardCount = cards.Count;
			armed = true;
		}
	}

	/// <summary>Every pick, bot or human, goes to the bot log with the picker id, the card's origin, role
	/// and base score; a human's pick is appended to human_cards.txt as well.</summary>
	[HarmonyPatch(typeof(CardChoice), nameof(CardChoice.Pick))]
	static class CardPickLogPatch
	{
		private static void Prefix(CardChoice __instance, GameObject pickedCard)
		{
			// A negative pickrID, such as the -1 the bot prefix sets, means there is no picker to
			// attribute the pick to.
			if (pickedCard == null || __instance.pickrID < 0)
				return;
			try
			{
				var player = PlayerManager.instance.players
					.FirstOrDefault(p => p != null && p.playerID == __instance.pickrID);
				var who = player == null ? "?" : BotBrain.IsBot(player) ? "bot" : "human";
				// Features are resolved the same way as FeaturesOf in the bot pick, so the logged
				// score matches the base score the bot used.
				var features = CardKnowledge.TryGet(pickedCard.GetComponent<CardInfo>()?.cardName, out var k) && k.Features != null
					? k.Features : CardFeatureReader.Read(pickedCard);
				var name = pickedCard.GetComponent<CardInfo>()?.cardName;
				var mod = CardOrigin.Parse(pickedCard.name);
				var known = CardKnowledge.TryGet(name, out _) ? "db" : "unknown";
				var entry = $"PICK picker={__instance.pickrID} who={who} card={name} mod={mod} " +
				            $"known={known} role={CardScoring.RoleOf(features)} score={CardScoring.Score(features):0.00}";
				BotLog.Write(entry);
				// Only human picks go to human_cards.txt, marked with ">>> " and followed by a
				// blank line to close that offer's block.
				if (who == "human")
					File.AppendAllText(Path.Combine(InputRecorder.Folder, "human_cards.txt"), ">>> " + entry + System.Environment.NewLine + System.Environment.NewLine);
			}
			catch (System.Exception e) { Plugin.Log.LogWarning("Pick log failed: " + e.Message); }
		}
	}
}
