/*
 * BepInEx entry point that sets up the bot mod. Unity calls Awake before Start. Awake sets Log and
 * Instance, binds the config entries, and builds Settings from the difficulty. It then applies
 * every [HarmonyPatch] class in the assembly and adds the input recorder, the watchdog and the
 * overlay. Only when OnlineBots.Available is true does it also add the online-bot component and
 * apply the OnlineSolo and BotLook patches. Start then registers game-mode hooks and compatibility
 * patches, each in its own try, so one failure is logged and the rest still run; those catch
 * blocks rely on Log having been set in Awake.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnboundLib.GameModes;
using RoundsBots.Logic;
using RoundsBots.Patches;

namespace RoundsBots
{
    /// <summary>
    /// Hard dependency on the Unbound plugin id and soft dependency on the RWF id, so the plugin
    /// still loads without RWF and OnlineBots.Available decides whether the online part is set up.
    /// </summary>
    [BepInPlugin(ModId, ModName, ModVersion)]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("io.olavim.rounds.rwf", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("Rounds.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the base for the separate Harmony ids used in Start, so each compatibility patch
        /// set gets its own owner id.
        /// </summary>
        public const string ModId = "com.torneren.rounds.bots";
        public const string ModName = "BotsAI";
        public const string ModVersion = "0.5.7";

        internal static ManualLogSource Log { get; private set; }
        internal static Plugin Instance { get; private set; }
        internal static ConfigEntry<BotDifficulty> Difficulty { get; private set; }
        internal static ConfigEntry<float> CardPickDelay { get; private set; }
        internal static ConfigEntry<BotExperiment> Experiment { get; private set; }
        internal static ConfigEntry<bool> AutoRematch { get; private set; }
        internal static ConfigEntry<float> ForceEndSeconds { get; private set; }
        internal static ConfigEntry<int> MaxCharactersPerClient { get; private set; }
        /// <summary>
        /// Starts at Normal so reads before Awake get valid settings; Awake replaces it from the
        /// config.
        /// </summary>
        internal static BotSettings Settings { get; private set; } = BotSettings.For(BotDifficulty.Normal);

        private void Start()
        {
            try
            {
                DamageTracker.RegisterHooks();
                TransitionDiagnostics.RegisterHooks();
                // NavMap.OnPointStart runs at every point start; the lambda ignores the handler
                // argument.
                GameModeManager.AddHook(GameModeHooks.HookPointStart, handler => NavMap.OnPointStart());
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"Game hooks failed: {e.Message}");
            }
            try
            {
                HiddenCardsCompat.Apply(new Harmony(ModId + ".compat"));
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"Hidden Cards compat failed: {e.Message}");
            }
            try
            {
                InfoholicCompat.Apply(new Harmony(ModId + ".compat.infoholic"));
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"Infoholic compat failed: {e.Message}");
            }
            try
            {
                BotsMenu.Register();
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"Mod options menu failed: {e.Message}");
            }
            try
            {
                // Diagnostics: which other mods are loaded.
                var mods = BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                    .Select(info => $"{info.Metadata.Name} {info.Metadata.Version}")
                    .OrderBy(name => name)
                    .ToArray();
                // Records whether self-damage was enabled at startup, together with the sorted
                // list of loaded mods.
                var list = $"MODS count={mods.Length} selfDamage={(GameRules.SelfDamageEnabled ? "on" : "off")}: {string.Join(", ", mods)}";
                Log.LogInfo(list);
                BotLog.Write(list);
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"Mod list failed: {e.Message}");
            }
        }

        private void Awake()
        {
            // Must come first, because later steps and Start's catch blocks log through it.
            Log = Logger;
            Instance = this;
            Difficulty = Config.Bind("Bots", "Difficulty", BotDifficulty.Normal, "Складність ботів: Easy, Normal, Hard.");
            // BepInEx keeps the value between 0.1 and 5 seconds.
            CardPickDelay = Config.Bind("Bots", "CardPickDelay", 1.0f, new ConfigDescription("Скільки секунд бот «думає» перед вибором картки.", new AcceptableValueRange<float>(0.1f, 5f)));
            Experiment = Config.Bind("Experiment", "DisableForOddBots", BotExperiment.None, "A/B: боти з непарним id вимикають цю функцію. Результати — рядки RESULT у LogOutput.log.");
            AutoRematch = Config.Bind("Experiment", "AutoRematch", true, "Якщо грають лише боти — наприкінці матчу автоматично REMATCH (безперервні експерименти).");
            // Kept between 0 and 600 seconds; PointWatchdog treats 0 or less as off.
            ForceEndSeconds = Config.Bind("Bots", "ForceEndPointSeconds", 60f, new ConfigDescription("Якщо живі лише твої боти і стільки секунд ніхто не отримав шкоди — найслабший бот гине, очко закінчується. 0 — вимкнено.", new AcceptableValueRange<float>(0f, 600f)));
            // Kept between 2 and 5; OnlineSolo reads it as ConfiguredLimit, which also sizes RWF's
            // character array once patched.
            MaxCharactersPerClient = Config.Bind("Online", "MaxCharactersPerClient", 2, new ConfigDescription("Скільки персонажів (ти + боти) з одного ПК в онлайн-кімнаті RWF. 2 — як у RWF, безпечно з другом без мода. 5 (ти + 4 боти) — лише для гри самому або коли в друга BotsAI з тим самим значенням. Міняти до входу в кімнату.", new AcceptableValueRange<int>(2, 5)));
            Settings = BotSettings.For(Difficulty.Value);
            // Rebuilds Settings whenever the difficulty changes in the config at runtime.
            Difficulty.SettingChanged += (_, __) => Settings = BotSettings.For(Difficulty.Value);

            var harmony = new Harmony(ModId);
            // Picks up attribute-driven patches such as AutoRematchPatch, whose Prepare returns
            // false when RWF's pop-up type is missing, so that patch is skipped.
            harmony.PatchAll(typeof(Plugin).Assembly);

            gameObject.AddComponent<InputRecorder>().Init(Config);
            gameObject.AddComponent<PointWatchdog>();

            if (OnlineBots.Available)
            {
                gameObject.AddComponent<OnlineBots>();
                try
                {
                    // Both patches share one try, so an exception in OnlineSolo.Apply leaves
                    // BotLook unpatched.
                    OnlineSolo.Apply(harmony);
                    BotLook.Apply(harmony);
                }
                catch (System.Exception e)
                {
                    Log.LogWarning($"Online solo patch failed: {e.Message}");
                }
            }
            else
            {
                Log.LogInfo("RoundsWithFriends not found: online bots disabled.");
            }

            // The overlay is added whether or not RWF is present.
            gameObject.AddComponent<BotsOverlay>();
            Log.LogInfo($"{ModName} {ModVersion} loaded. Difficulty={Difficulty.Value}. Press B in the LOCAL lobby or an online RWF room to add a bot (N removes one online).");
        }
    }
}
