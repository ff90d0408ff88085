/*
 * Adds a BotsAI settings page through Unbound's menu registry. Every control starts from a Plugin
 * config entry and writes the new value straight back to that entry when it changes. Register has
 * to run before Build is ever called, because Build is only handed to Unbound there and receives
 * the menu object to fill.
 */
using RoundsBots.Logic;
using UnboundLib;
using UnboundLib.Utils.UI;
using TMPro;
using UnityEngine;

namespace RoundsBots
{
    internal static class BotsMenu
    {
        private static readonly string[] DifficultyNames = { "Easy", "Normal", "Hard" };

        public static void Register()
        {
            // The empty lambda does nothing; Build is the callback that fills the page.
            Unbound.RegisterMenu("BotsAI", () => { }, Build, null, true);
        }

        private static void Build(GameObject menu)
        {
            MenuHandler.CreateText("<b>BotsAI " + Plugin.ModVersion, menu, out TextMeshProUGUI _, 70);
            MenuHandler.CreateText("B add bot, N remove, 1-4 bot color", menu, out _, 30);
            Blank(menu, 40);

            // The label is captured by the slider delegate below, so moving the slider rewrites
            // the text at once.
            TextMeshProUGUI difficultyText;
            MenuHandler.CreateText(DifficultyLabel(), menu, out difficultyText, 40);
            MenuHandler.CreateSlider("Difficulty", menu, 30, 0f, 2f, (int)Plugin.Difficulty.Value, delegate (float value)
            {
                // The float is rounded before the cast, so 1.6 becomes 2, which is Hard in
                // DifficultyNames.
                Plugin.Difficulty.Value = (BotDifficulty)Mathf.RoundToInt(value);
                difficultyText.text = DifficultyLabel();
            }, out _, true);
            Blank(menu, 20);

            MenuHandler.CreateSlider("Card pick delay (s)", menu, 30, 0.1f, 5f, Plugin.CardPickDelay.Value, delegate (float value) { Plugin.CardPickDelay.Value = value; }, out _);
            Blank(menu, 20);

            MenuHandler.CreateSlider("Stalemate: end point after (s, 0 = off)", menu, 30, 0f, 600f, Plugin.ForceEndSeconds.Value, delegate (float value) { Plugin.ForceEndSeconds.Value = value; }, out _, true);
            Blank(menu, 20);

            // The config entry holds an int, so 3.4 is stored as 3.
            MenuHandler.CreateSlider("Online: characters per PC (you + bots)", menu, 30, 2f, 5f, Plugin.MaxCharactersPerClient.Value,
                delegate (float value) { Plugin.MaxCharactersPerClient.Value = Mathf.RoundToInt(value); }, out _, true);
            MenuHandler.CreateText("2 is safe with friends without BotsAI. Change before joining a room.", menu, out _, 25);
            Blank(menu, 20);

            MenuHandler.CreateToggle(Plugin.AutoRematch.Value, "Auto rematch when only bots play", menu, delegate (bool value) { Plugin.AutoRematch.Value = value; }, 30);
        }

        private static string DifficultyLabel()
        {
            // The clamp keeps an out-of-range enum value inside the array: 5 shows Hard and -1
            // shows Easy.
            int index = Mathf.Clamp((int)Plugin.Difficulty.Value, 0, DifficultyNames.Length - 1);
            return "Bot difficulty: <b>" + DifficultyNames[index];
        }

        /// <summary>
        /// A spacer is a line holding a single space, and its size sets the height of the gap.
        /// </summary>
        private static void Blank(GameObject menu, int size)
        {
            MenuHandler.CreateText(" ", menu, out TextMeshProUGUI _, size);
        }
    }
}
