// The host's part: loads the plug-in as BepInEx does, runs the stand-in game at 60 frames a second and
// plays what the game and its players do from commands, one a line, read from a file or from stdin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Reads commands one per line, drops everything after a # and blank lines, echoes each command and
/// hands it to Run, which prints a failure as its message instead of stopping the script. The
/// players, level, wait and config commands work before any level exists. Every other command needs
/// LevelGenerator.Instance and acts mostly on the local PlayerAvatar.instance. Time only moves
/// through StubEngine.Step with a fixed 1/60 s frame, so walking, speaking and waiting are all
/// counted in frames. The started flag ties players and level together: players must come first,
/// and level starts a one-player game when nothing has been started yet.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Fixed frame length. Wait and Walk turn seconds into counts of this step; for example, 1.5 s
    /// becomes 90 frames.
    /// </summary>
    const float Dt = 1f / 60f;
    /// <summary>
    /// Metres per second for Walk, which is 3 × 1/60 = 0.05 m per frame.
    /// </summary>
    const float WalkSpeed = 3f;
    static BaseUnityPlugin plugin;
    /// <summary>
    /// Set by the first players or level command. Once it is true, players is refused, so the
    /// player count cannot change after the game has started.
    /// </summary>
    static bool started;

    static void Main(string[] args)
    {
        // Sets the invariant culture for this thread and all new ones, so numbers parse and print
        // with a dot whatever the machine's locale is.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // A fixed seed makes Unity's Random give the same rolls on every run, so one command
        // script always gives the same output.
        Random.InitState(12345);
        // The returned plugin object is kept, because the config command reaches its Config
        // through it.
        plugin = Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "VashtaNerada.dll"));
        // A file path given as the first argument is read instead of stdin.
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            // Everything after the first # is a comment; for example, 'wait 2 # settle' runs as
            // 'wait 2'.
            int hash = line.IndexOf('#');
            line = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            // A failing command prints its message after '!' and the script goes on with the next
            // line.
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("  ! " + e.Message); }
        }
    }

    static void Run(string line)
    {
        // Empty entries are dropped, so repeated spaces do no harm. w[0] always exists here
        // because blank lines never reach Run.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = w[0].ToLowerInvariant();
        if (cmd == "players")
        {
            if (started) throw new ArgumentException("players must come before the first level");
            int n = Int(w, 1);
            if (n < 1) throw new ArgumentException("at least 1 player");
            StubGame.Start(n);
            started = true;
            return;
        }
        if (cmd == "level")
        {
            // A level with no players command before it starts a single-player game first.
            if (!started) StubGame.Start(1);
            started = true;
            StubGame.GenerateLevel();
            // Runs one frame after generation, so the new level has had an update before the next
            // command runs.
            StubEngine.Step(Dt);
            return;
        }
        if (cmd == "wait")
        {
            Wait(Float(w, 1));
            return;
        }
        if (cmd == "config")
        {
            if (w.Length < 3) throw new ArgumentException("usage: config KEY VALUE");
            // The key is matched case-insensitively across all sections. If two sections share a
            // key name, the first match wins.
            ConfigDefinition def = plugin.Config.Keys.FirstOrDefault(d => string.Equals(d.Key, w[1], StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no config entry " + w[1]);
            // The text is parsed by the entry's own type converter. The line printed next shows
            // the value the entry now holds.
            plugin.Config[def].SetSerializedValue(w[2]);
            Console.WriteLine($"  [{def.Section}] {def.Key} = {plugin.Config[def].BoxedValue}");
            return;
        }
        if (!LevelGenerator.Instance) throw new ArgumentException("no level yet: use 'level' first");
        PlayerAvatar me = PlayerAvatar.instance;
        switch (cmd)
        {
            case "goto" when w.Length == 3 && w[1] == "marker":
            {
                // Markers are numbered by x, then by z, so an index here names the same marker as
                // in the list that look prints.
                List<Transform> markers = Named(n => n == "NeradaMarker").OrderBy(t => t.position.x).ThenBy(t => t.position.z).ToList();
                int i = Int(w, 2);
                if (i < 0 || i >= markers.Count) throw new ArgumentException($"no marker {i} ({markers.Count} markers)");
                Vector3 at = markers[i].position;
                Walk(me, () => at, 0f);
                break;
            }
            case "goto" when w.Length == 2 && w[1] == "husk":
            {
                // Picks the husk nearest the local player. The closure re-reads its position every
                // frame, so Walk follows a moving husk, stops 0.4 m short of it, and ends once the
                // husk is destroyed and the closure returns null.
                Transform husk = Named(n => n.StartsWith("NeradaHusk_")).OrderBy(t => Vector3.Distance(t.position, me.transform.position)).FirstOrDefault()
                    ?? throw new ArgumentException("no husk in sight");
                Walk(me, () => husk ? husk.position : null, 0.4f);
                break;
            }
            case "goto":
                // Handles goto X Z for the local player. WalkTo wants exactly two numbers after
                // the command word.
                WalkTo(me, w, 1);
                break;
            case "move":
            {
                int i = Int(w, 1);
                // Players are numbered from 1 in commands, so 'move 2 X Z' moves
                // StubGame.Players[1].
                if (i < 1 || i > StubGame.Players.Count) throw new ArgumentException($"no player {i} ({StubGame.Players.Count} players)");
                WalkTo(StubGame.Players[i - 1], w, 2);
                break;
            }
            case "speak":
            {
                float s = Float(w, 1);
                // The host speaks for s seconds, and time then runs for the same length so the
                // speech plays out frame by frame.
                Microphone.HostSpeak(s);
                Wait(s);
                break;
            }
            case "chat":
                if (w.Length < 2) throw new ArgumentException("usage: chat TEXT");
                // Sends the text after the first space, so the message keeps its inner spaces and
                // reaches the chat patch as if it had been typed.
                me.ChatMessageSend(line.Substring(line.IndexOf(' ') + 1).Trim(), null);
                StubEngine.Step(Dt);   // the rest of the frame the message was sent in
                break;
            case "extract":
                // Marks every extraction point as done. The husk code reads this flag to switch
                // husks to running and to roll a possessed copy.
                RoundDirector.instance.allExtractionPointsCompleted = true;
                break;
            case "truck":
                int k = 0;
                // Places living players in rows of three at the truck. k = 0, 1 and 2 get x
                // offsets of -1.2, 0 and 1.2 at z 0, and k = 3 starts a second row at z 0.5, since
                // k % 3 is read before k++ in the z term.
                foreach (PlayerAvatar p in StubGame.Players.Where(p => !p.deadSet && !p.isDisabled))
                {
                    p.RoomVolumeCheck.inTruck = true;
                    p.transform.position = StubGame.TruckPosition + new Vector3(-1.2f + 1.2f * (k % 3), 0f, 0.5f * (k++ / 3));
                }
                break;
            case "respawn":
                // Calls Spawn on every enemy object that still exists, so EnemyBanishPatch decides
                // whether each one appears.
                foreach (EnemyParent e in EnemyDirector.instance.enemiesSpawned) if (e) e.Spawn();
                break;
            case "look":
                Look(me);
                break;
            default:
                throw new ArgumentException("unknown command: " + w[0]);
        }
    }

    /// <summary>
    /// Parses w[i] as a whole number. A missing or malformed word throws an error that names the
    /// command.
    /// </summary>
    static int Int(string[] w, int i) =>
        w.Length > i && int.TryParse(w[i], out int v) ? v : throw new ArgumentException($"'{w[0]}' wants a whole number");

    /// <summary>
    /// Works like Int but for decimals with a dot, and also refuses negatives, so 'wait -1' fails.
    /// </summary>
    static float Float(string[] w, int i) =>
        w.Length > i && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v >= 0f
            ? v : throw new ArgumentException($"'{w[0]}' wants a number");

    static void Wait(float seconds)
    {
        // Rounds to the nearest frame count: 0.5 s runs 30 steps, and anything under half a frame
        // runs none.
        for (int i = (int)Math.Round(seconds / Dt); i > 0; i--) StubEngine.Step(Dt);
    }

    static void WalkTo(PlayerAvatar p, string[] w, int at)
    {
        // Checks the word count. goto X Z has at = 1 and needs 3 words; move N X Z has at = 2 and
        // needs 4.
        if (w.Length != at + 2) throw new ArgumentException($"usage: {w[0]} {(at == 2 ? "PLAYER " : "")}X Z");
        Vector3 to = new Vector3(Float2(w[at]), 0f, Float2(w[at + 1]));
        Walk(p, () => to, 0f);
    }

    /// <summary>
    /// Unlike Float, this accepts negatives, because coordinates can be below zero.
    /// </summary>
    static float Float2(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw new ArgumentException($"'{s}' is not a number");

    // Walks at 3 m/s on the floor, a frame at a time, until within `near` of the target; a dead player cannot walk.
    static void Walk(PlayerAvatar p, Func<Vector3?> target, float near)
    {
        if (p.deadSet || p.isDisabled) throw new ArgumentException(p.playerName + " is dead");
        // Walking always takes the player out of the truck, so a later truck command is needed to
        // count them as inside again.
        p.RoomVolumeCheck.inTruck = false;
        // Caps the walk at 120 s (7200 frames) and stops early if the player dies on the way.
        for (float t = 0f; t < 120f && !p.deadSet && !p.isDisabled; t += Dt)
        {
            Vector3? goal = target();
            // A null goal means the thing being followed is gone.
            if (goal == null) return;
            Vector3 to = goal.Value - p.transform.position;
            to.y = 0f;
            // The 0.001 tolerance keeps float rounding from adding one more tiny step.
            if (to.magnitude <= near + 0.001f) return;
            // Each step is the smaller of one frame's walk and the distance left to the near ring,
            // so the player stops at that ring. For example, at 0.5 m from a husk with near 0.4,
            // the step is 0.05 m; at 0.42 m it is 0.02 m.
            Vector3 step = Vector3.ClampMagnitude(to, Mathf.Min(WalkSpeed * Dt, to.magnitude - near));
            // Also turns the player to face the walking direction, with yaw measured from +z
            // toward +x.
            p.transform.SetPositionAndRotation(p.transform.position + step, Quaternion.Euler(0f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f));
            StubEngine.Step(Dt);
        }
    }

    /// <summary>
    /// Scans every loaded transform on each call. The result order is not defined, which is why the
    /// callers sort.
    /// </summary>
    static IEnumerable<Transform> Named(Func<string, bool> match) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => match(t.name));

    static string P(Vector3 v) => $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})";

    /// <summary>
    /// Tests for near-black and ignores alpha.
    /// </summary>
    static bool Black(Color c) => c.r < 0.01f && c.g < 0.01f && c.b < 0.01f;

    // True when the renderer's property block sets this colour to black.
    static bool BlockBlack(Renderer r, string property)
    {
        // A renderer without a property block uses its material colours, so it counts as not
        // black.
        if (!r.HasPropertyBlock()) return false;
        MaterialPropertyBlock b = new MaterialPropertyBlock();
        r.GetPropertyBlock(b);
        return Black(b.GetColor(property));
    }

    // Prints a count of lit and dark things, and which are near.
    static void Group<T>(string what, List<T> all, Func<T, bool> lit, Func<T, string> name, Vector3 me) where T : Component
    {
        // Keeps only things within 8 m, nearest first, each with its lit or dark state and its
        // distance.
        var near = all.Where(c => Vector3.Distance(c.transform.position, me) < 8f).OrderBy(c => Vector3.Distance(c.transform.position, me))
            .Select(c => $"{name(c)} {(lit(c) ? "lit" : "dark")} {Vector3.Distance(c.transform.position, me):0.0}m");
        Console.WriteLine($"  {what}: {all.Count(lit)} lit, {all.Count(c => !lit(c))} dark; near you: {string.Join(", ", near.DefaultIfEmpty("none"))}");
    }

    static void Look(PlayerAvatar me)
    {
        Vector3 at = me.transform.position;
        Light flash = me.flashlightController.spotlight;
        // The flashlight counts as on only when the Light is enabled and its object is active in
        // the hierarchy.
        Console.WriteLine($"  you: {me.playerName} at {P(at)}, {(me.deadSet ? "dead" : "alive")}, energy {PlayerController.instance.EnergyCurrent:0}, "
            + $"flashlight {(flash.enabled && flash.gameObject.activeInHierarchy ? "on" : "off")}{(me.RoomVolumeCheck.inTruck ? ", in the truck" : "")}");
        // Level objects only: this leaves out anything under a player avatar and anything whose
        // root name starts with Nerada.
        bool InLevel(Component c) => !c.GetComponentInParent<PlayerAvatar>(true) && !c.transform.root.name.StartsWith("Nerada");
        List<Light> lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(InLevel).ToList();
        // Looks up any Halo component by type name and prints whether it is enabled.
        Group("lights", lights, l => l.enabled, l => l.name + (l.GetComponent("Halo") is Behaviour h ? (h.enabled ? "+halo" : "+dark halo") : ""), at);
        List<Renderer> renderers = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Where(InLevel).ToList();
        Group("fires", renderers.Where(r => r.name == "Torch_Flame").ToList(), r => r.enabled, r => r.transform.parent.name, at);
        // Counts a renderer as glowing when one of its shared materials has _EMISSION on. It
        // counts as lit unless its property block sets _EmissionColor to black.
        Group("glowing", renderers.Where(r => r.name != "Torch_Flame" && r.sharedMaterials.Any(m => m && m.IsKeywordEnabled("_EMISSION"))).ToList(),
            r => !BlockBlack(r, "_EmissionColor"), r => r.name, at);

        TextMeshProUGUI banner = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "NeradaShadowMessage");
        Console.WriteLine("  banner: " + (banner ? $"\"{banner.text}\" (alpha {banner.alpha:0.00})" : "none"));
        Canvas overlay = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == "NeradaPossessionOverlay");
        string tunnel = "-";
        // Tunnel coverage is the mean alpha of the overlay texture's pixels, shown as a
        // percentage.
        if (overlay && overlay.GetComponentInChildren<RawImage>()?.texture is Texture2D tex)
            tunnel = $"{tex.GetPixels32().Average(c => c.a / 255f) * 100f:0}%";
        Console.WriteLine("  overlay: " + (overlay ? $"tunnel covers {tunnel}, black alpha {overlay.GetComponentInChildren<Image>()?.color.a:0.00}" : "none"));
        if (TruckScreenText.instance) Console.WriteLine($"  truck screen: \"{TruckScreenText.instance.textMesh.text.Replace("\n", " / ")}\"");

        List<Transform> markers = Named(n => n == "NeradaMarker").OrderBy(t => t.position.x).ThenBy(t => t.position.z).ToList();
        Console.WriteLine($"  markers: {markers.Count}{(markers.Count > 0 ? ": " : "")}{string.Join(" ", markers.Select((t, i) => i + " " + P(t.position)))}");
        List<Transform> husks = Named(n => n.StartsWith("NeradaHusk_")).ToList();
        Console.WriteLine($"  husks: {husks.Count}{(husks.Count > 0 ? ": " : "")}{string.Join(", ", husks.Select(t => t.name + " " + P(t.position)))}");
        // A second shadow is a Nerada-named object that carries a component found by the name
        // ShadowTwin.
        List<Transform> twins = Named(n => n.StartsWith("Nerada")).Where(t => t.GetComponent("ShadowTwin")).ToList();
        Console.WriteLine($"  second shadows: {twins.Count}{(twins.Count > 0 ? ": " : "")}{string.Join(" ", twins.Select(t => P(t.position)))}");
        // A player's eyes read black when any renderer under the left eye, inactive ones included,
        // has a property block with _Color set to black.
        Console.WriteLine("  players: " + string.Join(", ", StubGame.Players.Select(p => $"{p.playerName} {(p.deadSet ? "dead" : "alive")} at {P(p.transform.position)} eyes "
            + (p.playerAvatarVisuals.playerEyes.eyeLeft.GetComponentsInChildren<Renderer>(true).Any(r => BlockBlack(r, "_Color")) ? "black" : "normal"))));
        List<EnemyParent> enemies = EnemyDirector.instance.enemiesSpawned.Where(e => e).ToList();
        // Names only the spawned enemies, but the count after 'of' includes every enemy object
        // that still exists.
        Console.WriteLine($"  enemies out: {string.Join(", ", enemies.Where(e => e.Spawned).Select(e => e.enemyName).DefaultIfEmpty("none"))} (of {enemies.Count})");
    }
}
