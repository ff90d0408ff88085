/*
 * Writes one CSV row per playing player, at most 30 times a second, while a recording is open.
 * Update handles the F9 toggle, starts an automatic recording when the game moves into battle and
 * the config allows it, and collects key taps. LateUpdate gathers jump and shield presses for each
 * player every frame and, when the sample timer runs out, calls WriteSample for each playing
 * player. The open StreamWriter is the shared switch: every per-frame step does nothing while it
 * is null. Init must bind the config before auto-recording can start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RoundsBots;

/// <summary>
/// Records every player's frame-by-frame state and the local human's active inputs (WASD, space,
/// shift, mouse buttons) to a CSV in the RoundsBotsRecordings folder under the BepInEx root.
/// Press F9 to toggle by hand; when AutoRecord is on, recording starts as soon as a battle begins.
/// Samples are written at LateUpdate, 30 times a second.
/// </summary>
internal sealed class InputRecorder : MonoBehaviour
{
    private const KeyCode ToggleKey = KeyCode.F9;
    private const float SampleInterval = 1f / 30f;

    private static readonly KeyCode[] TrackedKeys =
    {
        KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space, KeyCode.LeftShift,
        KeyCode.E, KeyCode.Q, KeyCode.R, KeyCode.F,
        KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2,
        KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
    };

    /// <summary>
    /// There are 29 columns, in the same order as the array built in WriteSample, so both must
    /// change together.
    /// </summary>
    private static readonly string Header =
        "time,kind,player,team,x,y,vx,vy,hp,maxHp,dead,dirX,dirY,aimX,aimY," +
        "jumpPressed,jumpHeld,shoot,block,blockReady,grounded,wallGrab,sinceGrounded," +
        "targetDx,targetDy,keysHeld,keysDown,botCanSee,botClearShot";

    private ConfigEntry<bool> autoRecord;
    private StreamWriter writer;
    private float sampleTimer;
    private float startedAt;
    private bool wasInBattle;

    /// <summary>
    /// Position at each player's previous sample; velocity is the difference between samples.
    /// </summary>
    private readonly Dictionary<Player, Vector2> lastPositions = new();
    // Pressed* flags are sticky between samples: a tap can fall between two 30Hz ticks.
    private readonly Dictionary<Player, (bool jump, bool shield)> pressedSinceSample = new();
    /// <summary>
    /// Names of tracked keys tapped since the last written sample, separated by spaces.
    /// </summary>
    private readonly StringBuilder keysDownSinceSample = new();

    public static string Folder => Path.Combine(Paths.BepInExRootPath, "RoundsBotsRecordings");

    public void Init(ConfigFile config)
    {
        autoRecord = config.Bind("Recording", "AutoRecord", true,
            "Автоматично записувати кожен бій у RoundsBotsRecordings (F9 — вручну).");
    }

    private void Update()
    {
        if (Input.GetKeyDown(ToggleKey))
        {
            if (writer == null) StartRecording("manual");
            else StopRecording();
        }

        bool inBattle = PlayerManager.instance != null
            && PlayerManager.instance.players.Any(p => p != null && p.data != null && p.data.isPlaying);
        // Starts only when the game moves from no battle into battle. If F9 stops a recording
        // mid-battle, auto-recording does not restart until the next battle begins.
        if (inBattle && !wasInBattle && writer == null && autoRecord != null && autoRecord.Value)
            StartRecording("auto");
        wasInBattle = inBattle;

        if (writer == null) return;
        foreach (var key in TrackedKeys)
            if (Input.GetKeyDown(key)) keysDownSinceSample.Append(KeyName(key)).Append(' ');
    }

    private void LateUpdate()
    {
        if (writer == null || PlayerManager.instance == null) return;

        // Runs every frame, before the timer check, so a press in a frame that writes no row is
        // ORed in and kept for the next row.
        foreach (var p in PlayerManager.instance.players.Where(p => p != null && p.data != null))
        {
            var input = p.data.input;
            pressedSinceSample.TryGetValue(p, out var acc);
            pressedSinceSample[p] = (acc.jump | input.jumpWasPressed, acc.shield | input.shieldWasPressed);
        }

        sampleTimer -= Time.deltaTime;
        if (sampleTimer > 0f) return;
        // The timer has gone at or below zero, so the overshoot is added back to estimate the time
        // since the last sample. For example, a timer of 0.01 and a deltaTime of 0.025 gives
        // -0.015 and an elapsed time of about 0.048. The 0.0001 floor keeps the velocity division
        // finite.
        float elapsed = Mathf.Max(SampleInterval - sampleTimer, 0.0001f);
        // Resetting to the full interval drops the overshoot, so rows come at most 30 times a
        // second.
        sampleTimer = SampleInterval;

        bool anyPlayer = false;
        foreach (var player in PlayerManager.instance.players.Where(p => p != null && p.data != null && p.data.isPlaying))
        {
            anyPlayer = true;
            WriteSample(player, elapsed);
        }
        // Taps are cleared only once some row was written, so taps made while no one is playing
        // carry into the first row.
        if (anyPlayer) keysDownSinceSample.Length = 0;
    }

    private void WriteSample(Player player, float elapsed)
    {
        var data = player.data;
        var input = data.input;
        Vector2 pos = player.transform.position;

        // A player's first row reports zero velocity.
        Vector2 velocity = lastPositions.TryGetValue(player, out var prev) ? (pos - prev) / elapsed : Vector2.zero;
        lastPositions[player] = pos;

        pressedSinceSample.TryGetValue(player, out var pressed);
        // Cleared after reading so each press is reported in exactly one row.
        pressedSinceSample[player] = (false, false);

        // Picks the nearest living player on another team by squared distance. With none, the
        // offset is zero.
        Player target = PlayerManager.instance.players
            .Where(p => p != null && p != player && p.teamID != player.teamID && p.data != null && !p.data.dead)
            .OrderBy(p => ((Vector2)p.transform.position - pos).sqrMagnitude)
            .FirstOrDefault();
        Vector2 toTarget = target != null ? (Vector2)target.transform.position - pos : Vector2.zero;

        var bot = player.GetComponent<BotBrain>();
        // Only a human player owned by this client has real Unity keys to report.
        bool localKeys = bot == null && data.view.IsMine;
        string keysHeld = localKeys
            ? string.Join(" ", TrackedKeys.Where(Input.GetKey).Select(KeyName))
            : "";
        // All players share one tap buffer, but only the local human's row reports it.
        string keysDown = localKeys ? keysDownSinceSample.ToString().Trim() : "";

        string line = string.Join(",", new[]
        {
            F(Time.time - startedAt),
            bot != null ? "bot" : "human",
            I(player.playerID), I(player.teamID),
            F(pos.x), F(pos.y), F(velocity.x), F(velocity.y),
            F(data.health), F(data.maxHealth), B(data.dead),
            F(input.direction.x), F(input.direction.y),
            F(input.aimDirection.x), F(input.aimDirection.y),
            B(pressed.jump), B(input.jumpIsPressed), B(input.shootIsPressed), B(pressed.shield),
            B(data.block != null && !data.block.IsOnCD()),
            B(data.isGrounded), B(data.isWallGrab), F(data.sinceGrounded),
            F(toTarget.x), F(toTarget.y), keysHeld, keysDown,
            bot != null ? B(bot.LastCanSee) : "", bot != null ? B(bot.LastClearShot) : "",
        });
        writer.WriteLine(line);
    }

    private void StartRecording(string reason)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // File names resolve to the second; the false argument overwrites a file with the same
            // name.
            string path = Path.Combine(Folder, $"rec_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            writer = new StreamWriter(path, false) { AutoFlush = true };
            writer.WriteLine(Header);
            startedAt = Time.time;
            // A zero timer makes the first LateUpdate write a row at once.
            sampleTimer = 0f;
            lastPositions.Clear();
            pressedSinceSample.Clear();
            keysDownSinceSample.Length = 0;
            Plugin.Log.LogInfo($"Recording started ({reason}): {path}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not start recording: {e}");
            // A null writer keeps Update and LateUpdate idle.
            writer = null;
        }
    }

    private void StopRecording()
    {
        writer.Dispose();
        writer = null;
        Plugin.Log.LogInfo("Recording stopped.");
    }

    private void OnDestroy()
    {
        // Closes an open file when the component is destroyed.
        writer?.Dispose();
    }

    private static string KeyName(KeyCode key) => key switch
    {
        KeyCode.Mouse0 => "LMB",
        KeyCode.Mouse1 => "RMB",
        KeyCode.Mouse2 => "MMB",
        KeyCode.LeftShift => "Shift",
        _ => key.ToString(),
    };

    /// <summary>
    /// Invariant culture keeps the decimal point a period, since a comma would split the CSV field;
    /// 1.23456 becomes "1.235" and 2 becomes "2".
    /// </summary>
    private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static string I(int value) => value.ToString(CultureInfo.InvariantCulture);
    private static string B(bool value) => value ? "1" : "0";
}
