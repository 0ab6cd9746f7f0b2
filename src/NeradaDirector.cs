/*
 * Runs the Vashta Nerada game mode as one per-level director that every player runs. The host
 * decides whether a level is infested, picks hidden positions, moves them toward players and
 * broadcasts them. Clients request and apply those positions. Each instance checks its own local
 * player for touches and plays the possession sequence locally, then reports it with byte-coded
 * network messages that all instances handle in OnNet. ResetLevel clears the shared sets and
 * timers whenever the level generator instance changes, so all state is scoped to one level visit.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VashtaNerada
{
    // Host picks the spots. Clients receive them. Touch + possession are per-player local.
    internal partial class NeradaDirector : MonoBehaviour
    {
        /// <summary>
        /// Network event codes dispatched in OnNet; each value must stay distinct from the others
        /// and from any other codes sent on the same channel.
        /// </summary>
        const byte MsgSync = 171;
        const byte MsgRequestSync = 172;
        const byte MsgPossessed = 173;
        const byte MsgNoExplode = 174;
        const byte MsgHuskSpawn = 175;
        const byte MsgHuskUpdate = 176;
        const byte MsgHuskChat = 177;
        const byte MsgHuskRemove = 178;
        const byte MsgHuskDown = 179;
        const byte MsgHuskGiveUp = 180;
        const byte MsgInfested = 181;
        internal const byte MsgSpawnCmd = 182;
        internal const byte MsgHiddenCmd = 183;

        /// <summary>
        /// Assigned in Awake so other code can reach the single running director.
        /// </summary>
        public static NeradaDirector Instance;
        static readonly string[] ShowLines = {
            "Hey, who turned out the lights?",
            "Count the shadows",
            "Stay out of the shadows",
            "We are the Vashta Nerada",
            "This is our forest",
            "You are in our forest",
            "Every shadow",
            "Hey"
        };

        // Spots are computed once per level visit, then kept.
        List<Vector3> allSpots = new List<Vector3>();
        /// <summary>
        /// Current hidden positions. On the host they come from PlaceHidden, HostHiddenCommand and
        /// HostTeleport; on clients they are replaced wholesale by ApplyEntities. They are read by
        /// touch checks, distance queries and the darkness enforcement.
        /// </summary>
        public readonly List<Vector3> Entities = new List<Vector3>();
        /// <summary>
        /// Debug sphere objects, created only when DebugMarkers is on, and destroyed and rebuilt on
        /// every applied sync.
        /// </summary>
        readonly List<GameObject> markers = new List<GameObject>();
        readonly Darkness darkness = new Darkness();
        private LevelGenerator levelGen;
        /// <summary>
        /// Stays false for 2.5 s after the level becomes playable; Tick does no setup, sync or
        /// touch checks until then.
        /// </summary>
        bool levelReady;
        float readyTimer;

        bool hostSetupDone;          // host: already set up this visit?
        bool synced;                 // guest: received a sync this visit?
        float requestTimer;

        /// <summary>
        /// Host-only countdown to the next HostTeleport, refilled from TeleportInterval.
        /// </summary>
        float teleportTimer;
        /// <summary>
        /// Limits error logging from Tick to one exception per 5 seconds, so a failure that repeats
        /// every frame does not flood the log.
        /// </summary>
        float errorCooldown;
        /// <summary>
        /// Throttles CaptureStandingCopies to one pass per second.
        /// </summary>
        float copyTimer;
        /// <summary>
        /// Effect strength from 0 to 1. It ramps up during possession, drives DrunkTick, and is
        /// forced to 0 whenever no possession is running.
        /// </summary>
        public static float Drunk;
        /// <summary>
        /// Set from the MsgInfested handler or by a sync that carries at least one position;
        /// cleared in ResetLevel.
        /// </summary>
        internal static bool Infested;
        internal static bool TruckMessageShown;
        /// <summary>
        /// When set, LocalTick returns before any touch check, so this player can never start a
        /// possession.
        /// </summary>
        internal static bool Immune;
        bool infestRolled;
        /// <summary>
        /// Host window in seconds during which TryReplaceEnemy keeps trying to remove one spawned
        /// enemy; 0 means no attempt is pending.
        /// </summary>
        float replaceEnemyTimer;

        // possession state (local)
        float eyeTimer;
        /// <summary>
        /// True from StartPossession until EndPossession, which blocks a second possession and
        /// keeps stamina pinned at zero.
        /// </summary>
        bool possessing;
        Coroutine possessionCo;
        PossessionOverlay overlay;
        /// <summary>
        /// Photon view IDs of possessed players, filled from MsgPossessed broadcasts so every
        /// instance knows about every player.
        /// </summary>
        public readonly HashSet<int> Possessed = new HashSet<int>();
        /// <summary>
        /// View IDs whose possession reached the death step; a husk snapshot is taken for each, and
        /// standing copies are no longer captured for them.
        /// </summary>
        public readonly HashSet<int> NoExplode = new HashSet<int>();
        readonly Dictionary<int, HuskVisual> huskVisuals = new Dictionary<int, HuskVisual>();
        /// <summary>
        /// Husk snapshots taken at MsgNoExplode and held per player ID; every remove, down and
        /// give-up message clears them with the active visuals.
        /// </summary>
        readonly Dictionary<int, HuskVisual> pendingHusks = new Dictionary<int, HuskVisual>();
        static readonly RaycastHit[] coverHits = new RaycastHit[8];
        // A living person has TWO shadows by their feet. Which players have had twins.
        readonly Dictionary<int, ShadowTwin> playerTwins = new Dictionary<int, ShadowTwin>();

        float huskSendTimer;
        const int DoppelBase = 16777216;
        int nextCmdSlot = 2;            // 2..120, then wraps - slot 1 is the end-of-round copy
        bool doppelRolled;
        NavMeshQueryFilter filter;
        bool filterReady;

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Empty when there is no run manager or current level. The name tags sync payloads so that
        /// messages from a different level are rejected in OnNet.
        /// </summary>
        static string LevelName
        {
            get
            {
                if (!RunManager.instance || !RunManager.instance.levelCurrent) return "";
                return RunManager.instance.levelCurrent.name;
            }
        }

        /// <summary>
        /// All conditions must hold: the plugin is enabled, the level is generated, the run is in a
        /// level, and the game director is in its main state.
        /// </summary>
        static bool InPlayableLevel()
        {
            LevelGenerator gen = LevelGenerator.Instance;
            return Plugin.Enabled.Value && gen && gen.Generated && RunManager.instance && SemiFunc.RunIsLevel()
                && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;
        }

        /// <summary>
        /// Identity used for players throughout: the Photon view ID, or 0 when the avatar or its
        /// view is missing.
        /// </summary>
        public static int Key(PlayerAvatar av)
        {
            if (!av || !av.photonView) return 0;
            return av.photonView.ViewID;
        }

        /// <summary>
        /// Searches the player list by view ID. When nothing matches in single player, it returns
        /// the local avatar whatever the ID, so offline messages still find a target.
        /// </summary>
        public static PlayerAvatar FindAvatar(int viewId)
        {
            if (GameDirector.instance)
            {
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                    if (p && Key(p) == viewId) return p;
            }
            if (!SemiFunc.IsMultiplayer()) return PlayerAvatar.instance;
            return null;
        }

        /// <summary>
        /// Lazily yields players that exist, are not disabled and are not dead; it yields nothing
        /// before the game director exists.
        /// </summary>
        static IEnumerable<PlayerAvatar> AlivePlayers()
        {
            if (!GameDirector.instance) yield break;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                if (p && !p.isDisabled && !p.deadSet) yield return p;
        }

        /// <summary>
        /// Compares squared horizontal distances and takes one square root at the end, skipping
        /// positions more than 2.2 m above or below. Example: a position at (3,0,4) and p at
        /// (0,1,0) give dy 1 and sq 25, so the result is 5. With no qualifying position the result
        /// is float.MaxValue.
        /// </summary>
        public float NearestEntityDistance(Vector3 p)
        {
            float best = float.MaxValue;
            foreach (Vector3 e in Entities)
            {
                if (Mathf.Abs(e.y - p.y) > 2.2f) continue;
                float dx = e.x - p.x;
                float dz = e.z - p.z;
                float sq = dx * dx + dz * dz;
                if (sq < best) best = sq;
            }
            return best != float.MaxValue ? Mathf.Sqrt(best) : best;
        }

        /// <summary>
        /// Called from Update, FixedUpdate and LateUpdate so that energy stays at zero whichever of
        /// those the game refills it in.
        /// </summary>
        void KeepStaminaEmpty()
        {
            if (possessing && PlayerController.instance) PlayerController.instance.EnergyCurrent = 0f;
        }

        /// <summary>
        /// Lens distortion swings sinusoidally, with a period of about 10.5 s (2π/0.6) and an
        /// amplitude of 8 × Drunk. Camera noise rises from 0.2 to 0.25 as Drunk goes from 0 to 1.
        /// Below 0.01 nothing is overridden.
        /// </summary>
        void DrunkTick()
        {
            if (!possessing) Drunk = 0f;
            if (Drunk <= 0.01f) return;
            float t = Time.time;
            if (PostProcessing.Instance)
                PostProcessing.Instance.LensDistortionOverride(Mathf.Sin(t * 0.6f) * 8f * Drunk, 4f, 2f, 0.2f, gameObject);
            if (CameraNoise.Instance)
                CameraNoise.Instance.Override(Mathf.Lerp(0.2f, 0.25f, Drunk), 0.2f);
        }

        void Update()
        {
            // Called every frame, before Tick, so the network hook is in place before any message
            // is sent.
            Net.TryHook();
            try { Tick(); }
            catch (System.Exception e)
            {
                if (errorCooldown <= 0f)
                {
                    Plugin.Log.LogError(e);
                    errorCooldown = 5f;
                }
            }
            // The cooldown counts down after the catch so that the next exception can be logged
            // once 5 s have passed.
            if (errorCooldown > 0f) errorCooldown -= Time.deltaTime;
            KeepStaminaEmpty();
            DrunkTick();
        }

        void FixedUpdate()
        {
            KeepStaminaEmpty();
            // Exceptions here are logged as warnings every time, without the cooldown used in
            // Update.
            try { HoldTick(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Hold tick: " + e.Message); }
        }

        void LateUpdate()
        {
            // Runs in LateUpdate so that darkness is reapplied after other scripts have updated
            // lighting this frame.
            if (Entities.Count > 0) darkness.Enforce();
            FlashlightPatch.EnforceOff();
            KeepStaminaEmpty();
        }

        void Tick()
        {
            // A new LevelGenerator instance means a new level visit, so all per-level state is
            // cleared before anything else runs.
            if (LevelGenerator.Instance != levelGen)
            {
                ResetLevel();
                levelGen = LevelGenerator.Instance;
            }
            if (!InPlayableLevel())
            {
                // Turning the plugin off mid-level wipes the positions so that darkness and
                // touches stop at once.
                if (!Plugin.Enabled.Value && Entities.Count > 0) ResetLevel();
                return;
            }
            // The roll happens before the 2.5 s readiness delay, so Infested is known early enough
            // for the truck screen message.
            if (Net.IsHost) HostRollInfestation();
            TruckScreenFallback();
            if (!levelReady)
            {
                readyTimer += Time.deltaTime;
                if (readyTimer < 2.5f) return;
                levelReady = true;
            }
            if (Net.IsHost)
            {
                if (!hostSetupDone) HostSetup();
                else HostTick();
            }
            else if (!synced)
            {
                requestTimer -= Time.deltaTime;
                if (requestTimer <= 0f)
                {
                    requestTimer = 3f;
                    Net.ToMaster(MsgRequestSync, LevelName);
                }
            }
            CaptureStandingCopies();
            LocalTick();
            eyeTimer -= Time.deltaTime;
            if (eyeTimer <= 0f)
            {
                eyeTimer = 0.5f;
                // Refreshes black eyes on every possessed avatar twice a second.
                foreach (int id in Possessed) Eyes.Black(FindAvatar(id));
            }
        }

        /// <summary>
        /// Keeps at most one template per player ID, captured only while the player is alive,
        /// standing upright and not yet possessed or dead from possession.
        /// </summary>
        void CaptureStandingCopies()
        {
            copyTimer -= Time.deltaTime;
            if (copyTimer > 0f) return;
            copyTimer = 1f;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!p || !p.playerAvatarVisuals) continue;
                int id = Key(p);
                if (HuskVisual.HasTemplate(id) || Possessed.Contains(id) || NoExplode.Contains(id) || p.isDisabled || p.deadSet
                    || p.isCrouching || p.isCrawling || p.isTumbling || p.isSliding) continue;
                try { HuskVisual.CaptureTemplate(p, id); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Standing copy failed: " + e.Message); }
            }
        }

        /// <summary>
        /// EndPossession runs before the collections are cleared so that the coroutine and overlay
        /// are torn down first. Eyes are restored while Possessed still holds the IDs, and
        /// Possessed is cleared only after that.
        /// </summary>
        void ResetLevel()
        {
            HuskVisual.ClearTemplates();
            copyTimer = 0f;
            EndPossession();
            darkness.Reset();
            foreach (GameObject m in markers) if (m) Destroy(m);
            markers.Clear();
            Entities.Clear();
            allSpots.Clear();
            foreach (HuskVisual h in huskVisuals.Values) if (h) h.DestroyHusk();
            huskVisuals.Clear();
            foreach (HuskVisual h in pendingHusks.Values) if (h) h.DestroyHusk();
            pendingHusks.Clear();
            DropAllTwins();
            huskSims.Clear();
            foreach (int id in Possessed) Eyes.Restore(FindAvatar(id));
            Possessed.Clear();
            NoExplode.Clear();
            levelReady = false;
            readyTimer = 0f;
            EnemyBanishPatch.Banished.Clear();
            doppelRolled = false;
            infestRolled = false;
            Infested = false;
            TruckMessageShown = false;
            replaceEnemyTimer = 0f;
            hostSetupDone = false;
            synced = false;
            requestTimer = 0f;
            filterReady = false;
        }

        /// <summary>
        /// Rolls once per level visit. A chance of 1 or more always infests; a chance of 0 never
        /// does, because Random.value is never below 0. The result reaches every instance through
        /// MsgInfested.
        /// </summary>
        void HostRollInfestation()
        {
            if (infestRolled) return;
            infestRolled = true;
            float chance = Plugin.SpawnChance.Value;
            Net.All(MsgInfested, chance >= 1f || Random.value < chance, true);
        }

        void TruckScreenFallback()
        {
            if (!Infested || TruckMessageShown) return;
            TruckScreenText screen = TruckScreenText.instance;
            if (!screen || !screen.started || screen.isTyping) return;
            if (screen.currentPageIndex == 0 && screen.currentLineIndex == 0 && screen.textMesh && screen.textMesh.text.Length == 0) return;
            TruckMessageShown = true;
            try
            {
                screen.textMesh.text += screen.nicknameTaxman + SemiFunc.EmojiText("Count the shadows if you want to live");
                screen.newLineSound?.Play(screen.textMesh.transform.position, 1f, 1f, 1f, 1f);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Truck screen message failed: " + e.Message); }
        }

        void HostSetup()
        {
            hostSetupDone = true;
            float chance = Plugin.SpawnChance.Value;
            // Infested is read right after the roll, and it is assigned only in the MsgInfested
            // handler, in sync handling and in ResetLevel.
            HostRollInfestation();
            if (!Infested)
            {
                Entities.Clear();
                Plugin.Log.LogInfo($"{LevelName}: no Vashta Nerada on this map (rolled against {chance:P0}).");
                // Even an empty map is synced, so clients stop requesting and mark themselves
                // synced.
                BroadcastSync(false);
                return;
            }
            // Opens a 30 s window for TryReplaceEnemy to find a spawned enemy.
            if (Plugin.ReplaceEnemy.Value) replaceEnemyTimer = 30f;
            PlaceHidden();
        }

        /// <summary>
        /// Picks positions away from players (the first search is given player positions and 10).
        /// It falls back to an unrestricted search when that finds nothing. Count is BaseCount +
        /// done² + 2·done, capped by MaxPerLevel when that is positive and by the available
        /// positions. Example: BaseCount 2 after 3 completed levels gives 2 + 9 + 6 = 17.
        /// </summary>
        void PlaceHidden()
        {
            List<Vector3> players = AlivePlayers().Select(p => p.transform.position).ToList();
            allSpots = SpotFinder.Find(players, 10f);
            if (allSpots.Count == 0) allSpots = SpotFinder.Find(null, 0f);
            int done = Mathf.Max(0, RunManager.instance ? RunManager.instance.levelsCompleted : 0);
            int count = Plugin.BaseCount.Value + done * done + 2 * done;
            if (Plugin.MaxPerLevel.Value > 0) count = Mathf.Min(count, Plugin.MaxPerLevel.Value);
            count = Mathf.Min(count, allSpots.Count);
            // Sorting by a random key shuffles the positions, so Take picks count distinct ones at
            // random.
            List<Vector3> picked = allSpots.OrderBy(_ => Random.value).Take(count).ToList();
            Entities.Clear();
            Entities.AddRange(picked);
            teleportTimer = Plugin.TeleportInterval.Value;
            Plugin.Log.LogInfo($"Map #{done + 1} ({LevelName}): {Entities.Count} Vashta Nerada hiding.");
            BroadcastSync(false);
        }

        /// <summary>
        /// Chat command handler on the host. On an uninfested map it infests the whole map.
        /// Otherwise it adds one position nearest the requesting player among spots more than 2.2 m
        /// (4.84 = 2.2²) from every existing one.
        /// </summary>
        public void HostHiddenCommand(PlayerAvatar who)
        {
            if (!InPlayableLevel() || !levelReady || !hostSetupDone || !who) return;
            if (Entities.Count == 0)
            {
                Net.All(MsgInfested, true, true);
                PlaceHidden();
                Plugin.Log.LogInfo("Chat spawn: the map is now infested.");
                return;
            }
            if (allSpots.Count == 0) allSpots = SpotFinder.Find(null, 0f);
            Vector3 at = who.transform.position;
            List<Vector3> free = allSpots.Where(s => Entities.All(e => (e - s).sqrMagnitude > 4.84f))
                .OrderBy(s => (s - at).sqrMagnitude).ToList();
            if (free.Count == 0)
            {
                Plugin.Log.LogInfo("Chat spawn: no free hiding spot left.");
                return;
            }
            Entities.Add(free[0]);
            Plugin.Log.LogInfo($"Chat spawn: one more hides {Vector3.Distance(free[0], at):0.0} m from {SemiFunc.PlayerGetName(who)} ({Entities.Count} now).");
            BroadcastSync(false);
        }

        /// <summary>
        /// Flattens positions into x,y,z triples. The level name lets receivers reject stale data,
        /// and the moved flag makes clients show the moving message.
        /// </summary>
        object SyncPayload(bool moved)
        {
            float[] xyz = new float[Entities.Count * 3];
            for (int i = 0; i < Entities.Count; i++)
            {
                xyz[i * 3] = Entities[i].x;
                xyz[i * 3 + 1] = Entities[i].y;
                xyz[i * 3 + 2] = Entities[i].z;
            }
            return new object[] { LevelName, xyz, moved };
        }

        void BroadcastSync(bool moved)
        {
            Net.All(MsgSync, SyncPayload(moved), true);
        }

        /// <summary>
        /// Runs every host frame while the window is open. Once a non-banished enemy exists, it
        /// picks one at random, adds it to Banished and sets the timer to 0, so only one enemy is
        /// replaced. If none appears before the timer expires, it logs once and HostTick stops
        /// calling it.
        /// </summary>
        void TryReplaceEnemy()
        {
            replaceEnemyTimer -= Time.deltaTime;
            EnemyDirector director = EnemyDirector.instance;
            List<EnemyParent> spawned = director ? director.enemiesSpawned : null;
            List<EnemyParent> candidates = spawned == null ? new List<EnemyParent>()
                : spawned.Where(e => e && !EnemyBanishPatch.Banished.Contains(e)).ToList();
            if (candidates.Count == 0)
            {
                if (replaceEnemyTimer <= 0f) Plugin.Log.LogInfo("No enemy on this map to replace.");
                return;
            }
            replaceEnemyTimer = 0f;
            EnemyParent victim = candidates[Random.Range(0, candidates.Count)];
            EnemyBanishPatch.Banished.Add(victim);
            try
            {
                if (victim.Spawned) victim.Despawn();
                victim.DespawnedTimer = 99999f;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Could not despawn replaced enemy: " + e.Message); }
            Plugin.Log.LogInfo("The Vashta Nerada replaced enemy: " + victim.enemyName);
        }

        void HostTick()
        {
            if (replaceEnemyTimer > 0f) TryReplaceEnemy();
            // The teleport timer runs only while positions exist. Each move is broadcast with
            // moved = true.
            if (Entities.Count > 0) teleportTimer -= Time.deltaTime;
            if (teleportTimer <= 0f && Entities.Count > 0)
            {
                teleportTimer = Plugin.TeleportInterval.Value;
                HostTeleport();
                BroadcastSync(true);
            }
            HostMaybeSpawnDoppel();
            HuskHostTick();
        }

        /// <summary>
        /// Returns float.MaxValue for an empty list.
        /// </summary>
        static float NearestDist(Vector3 p, List<Vector3> players)
        {
            float best = float.MaxValue;
            foreach (Vector3 q in players) best = Mathf.Min(best, Vector3.Distance(p, q));
            return best;
        }

        // Each shadow creeps to a spot closer to the players, never right on top of them.
        void HostTeleport()
        {
            List<Vector3> players = AlivePlayers().Select(p => p.transform.position).ToList();
            if (players.Count == 0 || allSpots.Count == 0) return;
            var placed = new List<Vector3>(Entities);
            for (int i = 0; i < Entities.Count; i++)
            {
                // Each position moves in turn. The placed list keeps the already-updated
                // positions, so later ones keep their distance from earlier new spots.
                float curD = NearestDist(Entities[i], players);
                var closer = new List<Vector3>();
                foreach (Vector3 spot in allSpots)
                {
                    float d = NearestDist(spot, players);
                    // A candidate must be at least 1 m nearer than the current position but not
                    // within 3 m of any player. Example: curD 12 accepts spots whose nearest
                    // player is in [3, 11).
                    if (d >= curD - 1f || d < 3f) continue;
                    bool taken = false;
                    for (int j = 0; j < placed.Count; j++)
                        if (j != i && (placed[j] - spot).sqrMagnitude < 2.25f) { taken = true; break; }
                    if (!taken) closer.Add(spot);
                }
                // With no nearer spot, the position takes any spot at least 1 m from where it is,
                // at least 3 m from players, and at most 6 m farther than curD. With none of those
                // either, it stays put.
                if (closer.Count == 0)
                {
                    foreach (Vector3 spot in allSpots)
                    {
                        if ((spot - Entities[i]).sqrMagnitude < 1f || NearestDist(spot, players) < 3f) continue;
                        bool taken = false;
                        for (int j = 0; j < placed.Count; j++)
                            if (j != i && (placed[j] - spot).sqrMagnitude < 2.25f) { taken = true; break; }
                        if (!taken && NearestDist(spot, players) <= curD + 6f) closer.Add(spot);
                    }
                    if (closer.Count != 0)
                    {
                        Vector3 pick = closer[Random.Range(0, closer.Count)];
                        placed[i] = pick;
                        Entities[i] = pick;
                    }
                }
                else
                {
                    // Avoids jumping too far in one move by keeping spots at least 40% of the
                    // current distance away, e.g. at least 4.8 m when curD is 12. If all
                    // candidates are nearer than that, any of them is used.
                    List<Vector3> notTooClose = closer.Where(s => NearestDist(s, players) >= curD * 0.4f).ToList();
                    if (notTooClose.Count == 0) notTooClose = closer;
                    Vector3 pick = notTooClose[Random.Range(0, notTooClose.Count)];
                    placed[i] = pick;
                    Entities[i] = pick;
                }
            }
        }

        /// <summary>
        /// Returns the position of a random level path point, or the given fallback when no points
        /// or no generator exist.
        /// </summary>
        Vector3 RandomLevelPoint(Vector3 fallback)
        {
            List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0) return fallback;
            LevelPoint pt = points[Random.Range(0, points.Count)];
            return pt ? pt.transform.position : fallback;
        }

        public void OnNet(byte code, object data, int sender)
        {
            switch (code)
            {
                case MsgSync:
                {
                    object[] msg = (object[])data;
                    // Syncs for another level, or arriving before readiness, are dropped. In that
                    // case synced stays false and a client keeps re-requesting.
                    if (!levelReady || !InPlayableLevel() || (string)msg[0] != LevelName) return;
                    ApplyEntities((float[])msg[1], (bool)msg[2]);
                    if (Entities.Count > 0) Infested = true;
                    synced = true;
                    return;
                }
                case MsgSpawnCmd:
                {
                    // Chat commands are carried out only by the host.
                    if (!Net.IsHost) return;
                    PlayerAvatar who = FindAvatar((int)data);
                    if (who) HostSpawnCommand(who);
                    return;
                }
                case MsgHiddenCmd:
                {
                    if (!Net.IsHost) return;
                    PlayerAvatar who = FindAvatar((int)data);
                    if (who) HostHiddenCommand(who);
                    return;
                }
                case MsgInfested:
                {
                    Infested = (bool)data;
                    return;
                }
                // Reply to a late or retrying client goes only to the sender. It carries the
                // positions, every simulated husk and every possessed ID, so the client catches
                // up.
                case MsgRequestSync:
                {
                    if (!Net.IsHost || !hostSetupDone) return;
                    Net.ToActor(sender, MsgSync, SyncPayload(false));
                    foreach (HuskSim sim in huskSims.Values)
                        Net.ToActor(sender, MsgHuskSpawn, new object[] { sim.Id, new[] { sim.Pos.x, sim.Pos.y, sim.Pos.z, sim.Yaw } });
                    foreach (int id in Possessed) Net.ToActor(sender, MsgPossessed, id);
                    return;
                }
                case MsgPossessed:
                {
                    int id = (int)data;
                    Possessed.Add(id);
                    Eyes.Black(FindAvatar(id));
                    AddPlayerTwin(id);
                    PlayerAvatar victim = FindAvatar(id);
                    if (Net.IsHost && victim)
                    {
                        // On the host, husk sims within 3 m of the newly possessed player have
                        // their SinceCatch reset.
                        foreach (HuskSim sim in huskSims.Values)
                            if (Vector3.Distance(sim.Pos, victim.transform.position) < 3f) sim.SinceCatch = 0f;
                    }
                    return;
                }
                case MsgNoExplode:
                {
                    int id = (int)data;
                    NoExplode.Add(id);
                    // A snapshot of the avatar is taken once per ID and is skipped if a pending or
                    // active husk already exists.
                    if (!pendingHusks.ContainsKey(id) && !huskVisuals.ContainsKey(id))
                    {
                        PlayerAvatar owner = FindAvatar(id);
                        HuskVisual husk = owner ? HuskVisual.Snapshot(owner, id) : null;
                        if (husk) pendingHusks[id] = husk;
                    }
                    return;
                }
                case MsgHuskSpawn:
                {
                    object[] msg = (object[])data;
                    float[] v = (float[])msg[1];
                    // Payload is the ID plus x, y, z and yaw, with an optional fifth value; above
                    // 0.5 it also plays a smoke puff.
                    HuskVisual husk = SpawnHuskVisual((int)msg[0], new Vector3(v[0], v[1], v[2]), v[3]);
                    if (husk && v.Length > 4 && v[4] > 0.5f) Smoke.Puff(husk.Owner, new Vector3(v[0], v[1], v[2]));
                    return;
                }
                case MsgHuskUpdate:
                {
                    object[] msg = (object[])data;
                    int[] ids = (int[])msg[0];
                    float[] v = (float[])msg[1];
                    // Five floats per ID: x, y, z, yaw and a state cast to int. An ID without a
                    // live visual gets one spawned from the same data.
                    for (int i = 0; i < ids.Length; i++)
                    {
                        Vector3 pos = new Vector3(v[i * 5], v[i * 5 + 1], v[i * 5 + 2]);
                        if (!huskVisuals.TryGetValue(ids[i], out var husk) || !husk)
                            husk = SpawnHuskVisual(ids[i], pos, v[i * 5 + 3]);
                        if (husk) husk.SetState(pos, v[i * 5 + 3], (int)v[i * 5 + 4]);
                    }
                    return;
                }
                case MsgHuskChat:
                {
                    object[] msg = (object[])data;
                    if (huskVisuals.TryGetValue((int)msg[0], out var husk) && husk) husk.Say((string)msg[1]);
                    return;
                }
                // Give-up fully ends that player's possession: the husk falls apart, all tracking
                // for the ID is cleared, eyes are restored, and the death head is dropped at the
                // sent head position.
                case MsgHuskGiveUp:
                {
                    object[] msg = (object[])data;
                    int id = (int)msg[0];
                    float[] head = (float[])msg[1];
                    if (huskVisuals.TryGetValue(id, out var husk) && husk) husk.FallApart();
                    huskVisuals.Remove(id);
                    if (pendingHusks.TryGetValue(id, out var pending) && pending) pending.DestroyHusk();
                    pendingHusks.Remove(id);
                    DropHuskTwins(id);
                    DropTwin(playerTwins, id);
                    huskSims.Remove(id);
                    Possessed.Remove(id);
                    NoExplode.Remove(id);
                    PlayerAvatar owner = FindAvatar(id);
                    Eyes.Restore(owner);
                    DropDeathHead(owner, new Vector3(head[0], head[1], head[2]));
                    return;
                }
                // Down only collapses and forgets the husk; the player stays in Possessed and
                // NoExplode and keeps their twin.
                case MsgHuskDown:
                {
                    int id = (int)data;
                    if (huskVisuals.TryGetValue(id, out var husk) && husk) husk.FallApart();
                    huskVisuals.Remove(id);
                    if (pendingHusks.TryGetValue(id, out var pending) && pending) pending.DestroyHusk();
                    pendingHusks.Remove(id);
                    DropHuskTwins(id);
                    huskSims.Remove(id);
                    return;
                }
                // Remove clears the same state as give-up, but destroys the husk instead of
                // letting it fall apart and drops no death head.
                case MsgHuskRemove:
                {
                    int id = (int)data;
                    if (huskVisuals.TryGetValue(id, out var husk) && husk) husk.DestroyHusk();
                    huskVisuals.Remove(id);
                    if (pendingHusks.TryGetValue(id, out var pending) && pending) pending.DestroyHusk();
                    pendingHusks.Remove(id);
                    DropHuskTwins(id);
                    DropTwin(playerTwins, id);
                    huskSims.Remove(id);
                    Possessed.Remove(id);
                    NoExplode.Remove(id);
                    Eyes.Restore(FindAvatar(id));
                    return;
                }
                default:
                    return;
            }
        }

        void ApplyEntities(float[] xyz, bool moved)
        {
            Entities.Clear();
            // The i + 2 bound ignores a trailing incomplete triple.
            for (int i = 0; i + 2 < xyz.Length; i += 3)
                Entities.Add(new Vector3(xyz[i], xyz[i + 1], xyz[i + 2]));
            darkness.Recompute(Entities, Plugin.DarknessRadius.Value);
            foreach (GameObject m in markers) if (m) Destroy(m);
            markers.Clear();
            if (Plugin.DebugMarkers.Value)
            {
                foreach (Vector3 e in Entities)
                {
                    GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    marker.name = "NeradaMarker";
                    Destroy(marker.GetComponent<Collider>());
                    marker.transform.position = e + Vector3.up * 0.2f;
                    marker.transform.localScale = Vector3.one * 0.25f;
                    marker.GetComponent<Renderer>().material.color = Color.red;
                    markers.Add(marker);
                }
            }
            // Only host teleports send moved = true, so initial placement and chat additions show
            // no message.
            if (moved) ShadowMessage.Show("The Shadows Are Moving...");
        }

        public static void ToggleImmune()
        {
            Immune = !Immune;
            Plugin.Log.LogInfo(Immune ? "ug: immune to their touch." : "ug: vulnerable again.");
            ShadowMessage.Show(Immune ? "The Shadows Ignore You..." : "The Shadows See You...");
        }

        /// <summary>
        /// A possession starts when the local player is within TouchRadius horizontally and 1.3 m
        /// vertically of a hidden position. It also starts within 0.95 m (0.9025 = 0.95²)
        /// horizontally and 1.6 m vertically of a husk that is not stalking, not collapsed and
        /// active for at least 3 s.
        /// </summary>
        void LocalTick()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            if (!me || me.isDisabled || me.deadSet || possessing) return;
            if (Possessed.Contains(Key(me))) return;
            if (Immune) return;
            Vector3 pos = me.transform.position;
            float r = Plugin.TouchRadius.Value;
            foreach (Vector3 e in Entities)
            {
                Vector3 d = pos - e;
                if (Mathf.Abs(d.y) < 1.3f && new Vector2(d.x, d.z).sqrMagnitude <= r * r)
                {
                    StartPossession(me);
                    return;
                }
            }
            foreach (HuskVisual husk in huskVisuals.Values)
            {
                if (!husk || husk.Stalking || husk.Collapsed || Time.time - husk.ActivatedAt < 3f) continue;
                Vector3 d = pos - husk.Position;
                if (Mathf.Abs(d.y) < 1.6f && new Vector2(d.x, d.z).sqrMagnitude <= 0.9025f)
                {
                    StartPossession(me);
                    return;
                }
            }
        }

        /// <summary>
        /// Triggers the head once. Only the host overrides its position and gives it a random yaw.
        /// </summary>
        static void DropDeathHead(PlayerAvatar owner, Vector3 at)
        {
            PlayerDeathHead head = owner ? owner.playerDeathHead : null;
            if (!head || head.triggered) return;
            try
            {
                head.Trigger();
                if (Net.IsHost)
                {
                    head.triggeredPosition = at;
                    head.triggeredRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Could not drop the death head: " + e.Message); }
        }

        void StartPossession(PlayerAvatar me)
        {
            // possessing is set before the coroutine starts so that LocalTick cannot start a
            // second one.
            possessing = true;
            possessionCo = StartCoroutine(PossessionRoutine(me));
        }

        void EndPossession()
        {
            if (possessionCo != null) StopCoroutine(possessionCo);
            possessionCo = null;
            if (overlay) Destroy(overlay.gameObject);
            overlay = null;
            possessing = false;
            Drunk = 0f;
        }

        /// <summary>
        /// Any possession phase that checks this stops early on a missing, dead or disabled player,
        /// or when the level is no longer playable.
        /// </summary>
        static bool Aborted(PlayerAvatar me) => !me || me.deadSet || me.isDisabled || !InPlayableLevel();

        void GlitchHit()
        {
            if (CameraGlitch.Instance) CameraGlitch.Instance.PlayShort();
            if (GameDirector.instance && GameDirector.instance.CameraShake) GameDirector.instance.CameraShake.Shake(3f, 0.25f);
        }

        void HoldVignette()
        {
            if (PostProcessing.Instance)
                PostProcessing.Instance.VignetteOverride(new Color(0.4f, 0f, 0f), 0.55f, 1f, 4f, 1.5f, 0.2f, gameObject, 999);
        }

        /// <summary>
        /// Fires at random intervals shortened by strength; strength 1.6 gives 0.075 to 0.22 s.
        /// Health and energy UI each shake with a 60% chance, one random UI element shakes, and a
        /// tiny camera glitch fires with a 6% × strength chance.
        /// </summary>
        void UiGlitch(List<SemiUI> uis, ref float timer, float strength)
        {
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = Random.Range(0.12f, 0.35f) / strength;
            foreach (SemiUI ui in new SemiUI[] { HealthUI.instance, EnergyUI.instance })
            {
                if (!ui || Random.value >= 0.6f) continue;
                ui.SemiUISpringShakeX(Random.Range(3f, 9f) * strength, 40f, 0.15f);
                if (Random.value < 0.35f) ui.SemiUITextFlashColor(Random.value < 0.5f ? Color.red : Color.white, 0.08f);
            }
            if (uis.Count > 0)
            {
                SemiUI pick = uis[Random.Range(0, uis.Count)];
                if (pick && pick.isActiveAndEnabled)
                {
                    pick.SemiUISpringShakeX(Random.Range(2f, 7f) * strength, 40f, 0.12f);
                    if (Random.value < 0.2f) pick.SemiUITextFlashColor(Color.red, 0.06f);
                }
            }
            if (CameraGlitch.Instance && Random.value < 0.06f * strength) CameraGlitch.Instance.PlayTiny();
        }

        /// <summary>
        /// Phases run in order: announce and glitch for PossessionSeconds (at least 1 s) while
        /// Drunk reaches 1 after 2.5 s; then a 9 s tunnel; a 0.8 s hold; a voice replay of up to 30
        /// s; a 0.4 s hold; a chat line; 3.2 s; death; 1.5 s; and a 1 s fade. Every abort path goes
        /// through EndPossession.
        /// </summary>
        IEnumerator PossessionRoutine(PlayerAvatar me)
        {
            int id = Key(me);
            Net.All(MsgPossessed, id, true);
            overlay = PossessionOverlay.Create();
            // Collects the UI elements once, so UiGlitch picks from the same list for the whole
            // possession.
            List<SemiUI> uis = Object.FindObjectsByType<SemiUI>(FindObjectsSortMode.None).ToList();
            if (AudioScare.instance) AudioScare.instance.PlaySoft();
            GlitchHit();

            float t = 0f;
            float nextGlitch = Random.Range(3f, 6f);
            float uiTimer = 0f;
            float total = Mathf.Max(1f, Plugin.PossessionSeconds.Value);
            while (t < total)
            {
                if (Aborted(me)) { EndPossession(); yield break; }
                t += Time.deltaTime;
                HoldVignette();
                Drunk = Mathf.MoveTowards(Drunk, 1f, Time.deltaTime / 2.5f);
                UiGlitch(uis, ref uiTimer, 1f);
                nextGlitch -= Time.deltaTime;
                if (nextGlitch <= 0f)
                {
                    nextGlitch = Random.Range(4f, 8f);
                    GlitchHit();
                }
                yield return null;
            }

            float tt = 0f;
            while (tt < 9f)
            {
                if (Aborted(me)) { EndPossession(); yield break; }
                tt += Time.deltaTime;
                float k = tt / 9f;
                overlay.SetTunnel(k);
                // Black rises only over the last 20% of the tunnel, i.e. from 7.2 s to 9 s.
                overlay.SetBlack(Mathf.InverseLerp(0.8f, 1f, k));
                HoldVignette();
                UiGlitch(uis, ref uiTimer, 1.6f);
                yield return null;
            }
            overlay.SetTunnel(1f);
            overlay.SetBlack(1f);

            float w = 0f;
            while (w < 0.8f)
            {
                HoldVignette();
                yield return null;
                w += Time.deltaTime;
            }

            VoiceMimic mimic = VoiceMimic.Current;
            // The replay can last at most 30 s, and it is skipped when StartReplay returns false.
            if (mimic != null && mimic.StartReplay(3))
            {
                w = 0f;
                while (mimic.Replaying && w < 30f)
                {
                    if (Aborted(me)) { EndPossession(); yield break; }
                    HoldVignette();
                    w += Time.deltaTime;
                    yield return null;
                }
            }
            else Plugin.Log.LogInfo("No recorded voice to mimic (no mic / never spoke) - skipping replay.");

            w = 0f;
            while (w < 0.4f)
            {
                HoldVignette();
                yield return null;
                w += Time.deltaTime;
            }
            if (Aborted(me)) { EndPossession(); yield break; }

            me.ChatMessageSend("hey, who turned out the lights?", null);
            w = 0f;
            while (w < 3.2f)
            {
                HoldVignette();
                yield return null;
                w += Time.deltaTime;
            }

            if (me && !me.deadSet)
            {
                // NoExplode is broadcast before PlayerDeath, so husk snapshots are requested while
                // the avatar is still alive.
                Net.All(MsgNoExplode, id, true);
                me.PlayerDeath(-1);
            }
            Drunk = 0f;
            yield return new WaitForSeconds(1.5f);

            float fade = 1f;
            while (fade > 0f && overlay)
            {
                fade -= Time.deltaTime;
                overlay.SetBlack(fade);
                overlay.SetTunnel(fade);
                yield return null;
            }
            // possessionCo is cleared first so that EndPossession does not call StopCoroutine on
            // the routine that is finishing.
            possessionCo = null;
            EndPossession();
        }
    }
}
