/*
 * Simulates husks on the host: bodies of players who died possessed, and possessed copies of
 * living players, each held as a HuskSim keyed by id. The three spawn methods create a sim and
 * broadcast MsgHuskSpawn. Each frame, HuskHostTick counts timers down, replans routes over the nav
 * mesh through PlanRoute and PathTo, moves each sim along its corners and sends all positions at
 * 10 Hz, while HoldTick moves whatever a stalking husk carries. Stalkers drift near a player and
 * pick up valuables or carts; hunters path to the nearest reachable player, spread into slots by
 * AssignPackSlots. SpawnHuskVisual builds the body and its shadow twins.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VashtaNerada
{
    // Host picks the spots. Clients receive them. Touch + possession are per-player local.
    internal partial class NeradaDirector
    {
        // ---------------- husks (walking dead bodies) ----------------

        static readonly Vector3[] HuskShadowOffsets =
        {
            new Vector3(1f, 0f, 14f),
            new Vector3(-1f, 0f, -14f),
            new Vector3(0.6f, -0.9f, 30f),
            new Vector3(-0.6f, -0.9f, -30f)
        };

        /// <summary>
        /// Shadow twins for each husk id. SpawnHuskVisual fills this with up to four twins, one per
        /// entry in HuskShadowOffsets.
        /// </summary>
        readonly Dictionary<int, List<ShadowTwin>> huskTwins = new Dictionary<int, List<ShadowTwin>>();
        /// <summary>
        /// Host simulations by id. A husk's id is its dead owner's key. A copy's id is DoppelBase ×
        /// slot + key: slot 1 for the after-extraction copy, and slots 2 to 120 in turn for chat
        /// spawns.
        /// </summary>
        readonly Dictionary<int, HuskSim> huskSims = new Dictionary<int, HuskSim>();
        /// <summary>
        /// Position seen last tick, per player key; TrackPlayerVelocities derives plVel from it.
        /// </summary>
        readonly Dictionary<int, Vector3> plLast = new Dictionary<int, Vector3>();
        /// <summary>
        /// Smoothed horizontal velocity per player key. AssignPackSlots reads it to aim the pack
        /// ahead of a moving target.
        /// </summary>
        readonly Dictionary<int, Vector3> plVel = new Dictionary<int, Vector3>();
        readonly List<PhysGrabObject> choreValuables = new List<PhysGrabObject>();
        readonly List<PhysGrabCart> choreCarts = new List<PhysGrabCart>();
        /// <summary>
        /// Valuables and carts cached for chores. The cache is rebuilt when this timer has run out
        /// or the cache is empty; HuskHostTick counts the timer down.
        /// </summary>
        float choreScanTimer;

        /// <summary>
        /// A normal roll gives 25% the forests line, 40% a ShowLines entry and 35% 'We should go'
        /// plus another player's name. A stalker rolls 1 and so always takes the name branch. If no
        /// other player has a name, the owner's own name is used, and if there are no names at all
        /// it falls back to the forests line.
        /// </summary>
        static string HuskLine(PlayerAvatar owner, bool stalking = false)
        {
            float roll = stalking ? 1f : Random.value;
            if (roll < 0.25f) return "These are our Forests";
            if (roll < 0.65f) return ShowLines[Random.Range(0, ShowLines.Length)];
            var names = new List<string>();
            if (GameDirector.instance)
            {
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                {
                    if (!p || p == owner) continue;
                    string name = null;
                    // A name lookup that throws is skipped rather than ending the line pick.
                    try { name = SemiFunc.PlayerGetName(p); } catch { }
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
            }
            if (names.Count == 0 && owner)
            {
                try
                {
                    string name = SemiFunc.PlayerGetName(owner);
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
                catch { }
            }
            if (names.Count == 0) return "These are our Forests";
            return "We should go " + names[Random.Range(0, names.Count)];
        }

        void AddPlayerTwin(int id)
        {
            // Keeps a twin that is already present and not destroyed, and makes none for an avatar
            // without visuals.
            if (playerTwins.TryGetValue(id, out var have) && have) return;
            PlayerAvatar av = FindAvatar(id);
            if (!av || !av.playerAvatarVisuals) return;
            ShadowTwin twin = SafeTwin(av.playerAvatarVisuals.transform, 1f, 0f, 14f);
            if (twin) playerTwins[id] = twin;
        }

        static ShadowTwin SafeTwin(Transform source, float side = 1f, float back = 0f, float yaw = 14f)
        {
            // A failed twin is logged and returns null, so every caller simply goes without it.
            try { return ShadowTwin.Create(source, side, back, yaw); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Second shadow failed: " + e.Message); return null; }
        }

        static void DropTwin(Dictionary<int, ShadowTwin> map, int id)
        {
            // Removes the entry even when the twin object has already been destroyed.
            if (map.TryGetValue(id, out var t) && t) Destroy(t.gameObject);
            map.Remove(id);
        }

        void DropHuskTwins(int id)
        {
            if (huskTwins.TryGetValue(id, out var list))
                foreach (ShadowTwin t in list) if (t) Destroy(t.gameObject);
            huskTwins.Remove(id);
        }

        void DropAllTwins()
        {
            foreach (ShadowTwin t in playerTwins.Values) if (t) Destroy(t.gameObject);
            foreach (List<ShadowTwin> list in huskTwins.Values)
                foreach (ShadowTwin t in list) if (t) Destroy(t.gameObject);
            playerTwins.Clear();
            huskTwins.Clear();
        }

        public void HostSpawnHusk(PlayerAvatar av)
        {
            int id = Key(av);
            // Runs once per id: another death call for the same key is ignored while its sim
            // exists.
            if (huskSims.ContainsKey(id)) return;
            Vector3 body = av.transform.position;
            Vector3 stand = FindStandSpot(body);
            Plugin.Log.LogInfo($"Husk stands up {Vector3.Distance(new Vector3(body.x, 0f, body.z), new Vector3(stand.x, 0f, stand.z)):0.0} m from the body"
                + (LowCover(body) ? " (body was under something)." : "."));
            Vector3 dir = stand - body;
            dir.y = 0f;
            // The husk faces away from the body toward the stand spot when the two are at least
            // 0.2 m apart (0.04 = 0.2²); otherwise it keeps the avatar's yaw.
            float yaw = dir.sqrMagnitude > 0.04f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg : av.transform.eulerAngles.y;
            // Stalk mode needs StalkSeconds above zero and passes with probability StalkChance.
            // Stalk then holds the countdown in seconds.
            bool stalk = Plugin.StalkSeconds.Value > 0f && Random.value < Plugin.StalkChance.Value;
            Plugin.Log.LogInfo(stalk ? "New husk starts in stalk mode." : "New husk hunts straight away.");
            huskSims[id] = new HuskSim { Id = id, Owner = av, Pos = stand, Yaw = yaw, Stalk = stalk ? Plugin.StalkSeconds.Value : 0f, Stalking = stalk };
            // The spawn message carries the id and [x, y, z, yaw, 1], the same five-float layout
            // the two copy spawns send.
            Net.All(MsgHuskSpawn, new object[] { id, new[] { stand.x, stand.y, stand.z, yaw, 1f } }, true);
        }

        // A free spot on the nav mesh near the body, at floor height and not under anything.
        Vector3 FindStandSpot(Vector3 died)
        {
            // The nav queries below use filter, so it must exist first.
            EnsureFilter();
            float floorY = died.y;
            // Takes the floor height from a ray cast down from 0.5 m above the body, up to 3 m,
            // ignoring triggers. If nothing is hit, or the hit is a player avatar, the body's own
            // y is used.
            if (Physics.Raycast(died + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f, -1, QueryTriggerInteraction.Ignore)
                && !hit.collider.GetComponentInParent<PlayerAvatar>())
                floorY = hit.point.y;
            // Best case: a nav point within 0.6 m that lies within 0.45 m of floor height and is
            // not under low cover.
            if (NavMesh.SamplePosition(died, out NavMeshHit near, 0.6f, filter) && Mathf.Abs(near.position.y - floorY) < 0.45f && !LowCover(near.position))
                return near.position;
            // Otherwise searches rings from 0.5 to 4.5 m in 0.35 m steps, with 16 angles on each.
            // The start angle shifts by 3r sixteenths of a turn, so the probes of neighbouring
            // rings do not line up. Pass 0 takes only spots with a clear line from 0.3 m above the
            // body's floor; pass 1 drops that check.
            for (int pass = 0; pass < 2; pass++)
            {
                for (float r = 0.5f; r <= 4.5f; r += 0.35f)
                {
                    for (int k = 0; k < 16; k++)
                    {
                        float ang = (k + r * 3f) * Mathf.PI * 2f / 16f;
                        if (!NavMesh.SamplePosition(new Vector3(died.x + Mathf.Cos(ang) * r, floorY, died.z + Mathf.Sin(ang) * r), out NavMeshHit h, 0.4f, filter)) continue;
                        if (Mathf.Abs(h.position.y - floorY) > 0.45f || LowCover(h.position)) continue;
                        // first pass: only spots the body can see
                        if (pass != 0 || !Physics.Linecast(new Vector3(died.x, floorY + 0.3f, died.z), h.position + Vector3.up * 0.3f, -1, QueryTriggerInteraction.Ignore))
                            return h.position;
                    }
                }
            }
            // The last fallback is any nav point within 3 m, and failing that the body's own
            // position.
            return NavMesh.SamplePosition(died, out NavMeshHit any, 3f, filter) ? any.position : died;
        }

        // ---------------- nav ----------------

        void EnsureFilter()
        {
            // Runs once. The agent type comes from any NavMeshAgent, inactive ones included, else
            // from the first nav mesh settings, else 0.
            if (filterReady) return;
            filterReady = true;
            int agentType = 0;
            var agent = Object.FindFirstObjectByType<NavMeshAgent>(FindObjectsInactive.Include);
            if (agent) agentType = agent.agentTypeID;
            else if (NavMesh.GetSettingsCount() > 0)
                agentType = NavMesh.GetSettingsByIndex(0).agentTypeID;
            filter = new NavMeshQueryFilter { agentTypeID = agentType, areaMask = NavMesh.AllAreas };
        }

        void TrackPlayerVelocities(List<PlayerAvatar> players, float dt)
        {
            foreach (PlayerAvatar p in players)
            {
                int id = Key(p);
                Vector3 pos = p.transform.position;
                if (plLast.TryGetValue(id, out Vector3 last))
                {
                    // Raw velocity from one frame's movement. dt is floored at 0.0001 so a zero dt
                    // cannot divide by zero.
                    Vector3 vel = (pos - last) / Mathf.Max(dt, 0.0001f);
                    vel.y = 0f;
                    // Over 12 m/s is treated as a jump in position and counts as standing still.
                    if (vel.magnitude > 12f) vel = Vector3.zero;
                    plVel.TryGetValue(id, out Vector3 smooth);
                    // Exponential smoothing: at 60 fps each frame moves 5% (1/60 × 3) of the way
                    // toward the raw velocity.
                    plVel[id] = Vector3.Lerp(smooth, vel, Mathf.Clamp01(dt * 3f));
                }
                // A player's first tick only stores the position, so their velocity starts one
                // tick later.
                plLast[id] = pos;
            }
        }

        /// <summary>
        /// Returns the nav route's corners and its summed length. It returns null with length
        /// MaxValue when no nav point lies within 2.5 m of goal, when the nearest one is more than
        /// 1.5 m sideways or 1.6 m up or down from it, or when the path is not complete.
        /// </summary>
        List<Vector3> PathTo(Vector3 from, Vector3 goal, out float length)
        {
            length = float.MaxValue;
            if (!NavMesh.SamplePosition(goal, out NavMeshHit hit, 2.5f, filter)) return null;
            Vector3 off = hit.position - goal;
            if (new Vector2(off.x, off.z).magnitude > 1.5f || Mathf.Abs(off.y) > 1.6f) return null;
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(from, hit.position, filter, path) || path.status != NavMeshPathStatus.PathComplete || path.corners.Length == 0)
                return null;
            length = 0f;
            for (int i = 1; i < path.corners.Length; i++) length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            return path.corners.ToList();
        }

        static void SetRoute(HuskSim sim, List<Vector3> corners)
        {
            sim.Corners = corners;
            sim.Corner = corners.Count > 1 ? 1 : 0; // skip own-position corner
            // Goal records where the route ends; the stalking branch of PlanRoute checks it to
            // decide whether to keep the route.
            sim.Goal = corners.Count > 0 ? corners[corners.Count - 1] : sim.Pos;
        }

        // Adds a point every metre between corners.
        static void SampleRoute(Vector3 start, List<Vector3> corners, int from, List<Vector3> into)
        {
            var prev = start;
            into.Add(prev);
            for (int i = from; i < corners.Count; i++)
            {
                Vector3 c = corners[i];
                float len = Vector3.Distance(prev, c);
                for (float t = 1f; t < len; t += 1f) into.Add(Vector3.Lerp(prev, c, t / len));
                into.Add(c);
                prev = c;
            }
        }

        /// <summary>
        /// Plans in order of priority: a stalker's pending chore, then a target player, then
        /// roaming. A sim with no nav mesh within 2.5 m gets an empty route, and HuskHostTick then
        /// retries within 0.15 s.
        /// </summary>
        void PlanRoute(HuskSim sim, List<PlayerAvatar> targets, bool stalking)
        {
            EnsureFilter();
            if (!NavMesh.SamplePosition(sim.Pos, out NavMeshHit here, 2.5f, filter))
            {
                sim.Corners = new List<Vector3>();
                sim.Corner = 0;
                return;
            }
            Vector3 from = here.position;

            // A stalker walking to a chore goes there. If the chore cannot be reached, it is
            // dropped and planning goes on as usual.
            if (stalking && sim.ChoreObj && !sim.ChoreHolding)
            {
                List<Vector3> toChore = PathTo(from, ChorePos(sim), out _);
                if (toChore != null)
                {
                    sim.Roaming = false;
                    SetRoute(sim, toChore);
                    return;
                }
                DropChore(sim);
            }

            PlayerAvatar target = null;
            List<Vector3> best = null;
            float bestLen = float.MaxValue;
            // During ForceRoam no player is considered. Otherwise the four nearest players by
            // straight distance are path-tested and the shortest nav path wins, so a player who is
            // close but behind a wall can lose to one who is farther away but reachable.
            if (sim.ForceRoam <= 0f)
            {
                foreach (PlayerAvatar p in targets.OrderBy(t => (t.transform.position - sim.Pos).sqrMagnitude).Take(4))
                {
                    List<Vector3> route = PathTo(from, p.transform.position, out float len);
                    if (route != null && len < bestLen)
                    {
                        target = p;
                        best = route;
                        bestLen = len;
                    }
                }
            }

            if (!target)
            {
                sim.TargetId = 0;
                // A roamer keeps its current roam route until it reaches the end.
                if (sim.Roaming && sim.Corner < sim.Corners.Count) return;
                sim.Roaming = true;
                // Tries up to 10 random level points and takes the first with a path longer than 5
                // m; RandomLevelPoint returning zero counts as a miss.
                for (int i = 0; i < 10; i++)
                {
                    Vector3 point = RandomLevelPoint(Vector3.zero);
                    if (point == Vector3.zero) continue;
                    List<Vector3> route = PathTo(from, point, out float len);
                    if (route != null && len > 5f)
                    {
                        SetRoute(sim, route);
                        return;
                    }
                }
                // With no roam route either, the empty corner list makes the next tick replan
                // within 0.15 s.
                sim.Corners = new List<Vector3>();
                sim.Corner = 0;
                return;
            }

            sim.Roaming = false;
            sim.TargetId = Key(target);
            Vector3 tp = target.transform.position;
            float dist = Vector3.Distance(sim.Pos, tp);

            if (stalking)
            {
                // 324 = 18². A stalker keeps its route while corners remain and the route's end is
                // within 18 m of the target.
                bool goalNear = (sim.Goal - tp).sqrMagnitude < 324f;
                if (sim.Corner < sim.Corners.Count && goalNear) return;
                for (int i = 0; i < 10; i++)
                {
                    Vector3 dest;
                    // Destinations are mixed: 50% a point 3–14 m around the target; 30% a point
                    // 4–10 m ahead of the sim within ±70° of its heading, kept only if within 18 m
                    // of the target; 20% a random level point within 16 m (256 = 16²) of the
                    // target. A route must be longer than 2.5 m, and after 10 misses the stalker
                    // heads straight at the target.
                    float pick = Random.value;
                    if (pick < 0.5f)
                    {
                        float ang = Random.Range(0f, 2f * Mathf.PI);
                        dest = tp + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * Random.Range(3f, 14f);
                    }
                    else if (pick < 0.8f)
                    {
                        float ang = (sim.Yaw + Random.Range(-70f, 70f)) * Mathf.Deg2Rad;
                        dest = sim.Pos + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * Random.Range(4f, 10f);
                        if ((dest - tp).sqrMagnitude > 324f) continue;
                    }
                    else
                    {
                        dest = RandomLevelPoint(Vector3.zero);
                        if (dest == Vector3.zero || (dest - tp).sqrMagnitude > 256f) continue;
                    }
                    List<Vector3> route = PathTo(from, dest, out float len);
                    if (route != null && len > 2.5f)
                    {
                        SetRoute(sim, route);
                        return;
                    }
                }
                SetRoute(sim, best);
                return;
            }

            // With no pack slot, or when already close (under 3.5 m straight or 4.5 m by path),
            // the husk goes straight for the target.
            if (float.IsNaN(sim.SlotAngle) || dist < 3.5f || bestLen < 4.5f)
            {
                SetRoute(sim, best);
                return;
            }
            // Pack members head for their own slot around the target.
            float ring = Mathf.Clamp(dist * 0.55f, 2.5f, 7f);
            // Tries the slot angle, then 25°, 50° and 75° to either side. A slot counts only if it
            // is reachable and its route end can reach the target within ring + 5 m of path.
            foreach (float spread in new[] { 0f, 25f, -25f, 50f, -50f, 75f, -75f })
            {
                float ang = (sim.SlotAngle + spread) * Mathf.Deg2Rad;
                Vector3 slot = tp + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * ring;
                List<Vector3> route = PathTo(from, slot, out _);
                if (route != null && PathTo(route[route.Count - 1], tp, out float back) != null && back <= ring + 5f)
                {
                    SetRoute(sim, route);
                    return;
                }
            }
            SetRoute(sim, best);
        }

        /// <summary>
        /// Gives hunters that share a target evenly spaced angles around it, 360/n degrees apart.
        /// Every slot is cleared to NaN first, so a lone hunter, a stalker or a roamer has no slot
        /// and PlanRoute sends it straight in.
        /// </summary>
        void AssignPackSlots(List<PlayerAvatar> targets)
        {
            foreach (HuskSim sim in huskSims.Values) sim.SlotAngle = float.NaN;
            foreach (var group in huskSims.Values.Where(s => !s.Stalking && !s.Roaming && s.TargetId != 0).GroupBy(s => s.TargetId))
            {
                List<HuskSim> pack = group.ToList();
                if (pack.Count < 2) continue;
                PlayerAvatar target = targets.FirstOrDefault(t => Key(t) == group.Key);
                if (!target) continue;
                Vector3 tp = target.transform.position;
                System.Func<HuskSim, float> angleOf = s =>
                {
                    Vector3 d = s.Pos - tp;
                    return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                };
                // Sorts husks by their bearing from the target, so neighbours around the target
                // get neighbouring slots.
                pack.Sort((a, b) => angleOf(a).CompareTo(angleOf(b)));
                int n = pack.Count;
                float step = 360f / n;
                plVel.TryGetValue(group.Key, out Vector3 vel);
                // Slot 0 points along the target's smoothed movement when it moves faster than 0.6
                // m/s, so the pack spreads around where the target is heading. Otherwise the ring
                // starts at the first husk's bearing.
                float baseAngle = vel.magnitude > 0.6f ? Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg : angleOf(pack[0]);
                int bestShift = 0;
                float bestCost = float.MaxValue;
                // Tries each rotation of the slot ring and keeps the one with the least total
                // turning. For example, husks at bearings -120, 0 and 120 with a base of 0 pick
                // shift 2, giving slots 240, 0 and 120 at cost 0.
                for (int shift = 0; shift < n; shift++)
                {
                    float cost = 0f;
                    for (int i = 0; i < n; i++)
                        cost += Mathf.Abs(Mathf.DeltaAngle(angleOf(pack[i]), baseAngle + (i + shift) % n * step));
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestShift = shift;
                    }
                }
                for (int i = 0; i < n; i++) pack[i].SlotAngle = baseAngle + (i + bestShift) % n * step;
            }
        }

        // ---------------- stalker chores ----------------

        static Vector3 ChorePos(HuskSim sim)
        {
            // Uses the rigidbody position when there is one. With no chore object, this returns
            // the sim's own position.
            if (sim.ChoreObj && sim.ChoreObj.rb) return sim.ChoreObj.rb.position;
            return sim.ChoreObj ? sim.ChoreObj.transform.position : sim.Pos;
        }

        static bool FreeToTake(PhysGrabObject obj)
            => obj && obj.rb && !obj.rb.isKinematic && !obj.dead && obj.playerGrabbing.Count == 0 && !obj.grabbed;

        bool TakenByAnotherHusk(HuskSim sim, PhysGrabObject obj)
            => huskSims.Values.Any(s => s != sim && s.ChoreObj == obj);

        /// <summary>
        /// Updates one stalker's chore each frame. It walks to the object until within 1.9 m of a
        /// cart or 1.4 m of a valuable, then holds it for 15–30 s (cart) or 10–20 s (valuable).
        /// Without a chore, it rolls every 8–16 s and looks for one 60% of the time.
        /// </summary>
        void StalkChores(HuskSim sim, float dt)
        {
            if (sim.ChoreObj)
            {
                // A player taking the object, or the object dying, cancels the chore at once.
                if (!FreeToTake(sim.ChoreObj))
                {
                    DropChore(sim);
                    return;
                }
                if (!sim.ChoreHolding)
                {
                    Vector3 to = ChorePos(sim) - sim.Pos;
                    to.y = 0f;
                    if (to.magnitude < (sim.ChoreCart ? 1.9f : 1.4f))
                    {
                        sim.ChoreHolding = true;
                        sim.ChoreTimer = sim.ChoreCart ? Random.Range(15f, 30f) : Random.Range(10f, 20f);
                        // A Repath of 0 makes the next tick replan; once holding, the chore no
                        // longer steers PlanRoute.
                        sim.Repath = 0f;
                    }
                    return;
                }
                sim.ChoreTimer -= dt;
                if (sim.ChoreTimer <= 0f) DropChore(sim);
                return;
            }

            sim.NextChore -= dt;
            if (sim.NextChore > 0f) return;
            sim.NextChore = Random.Range(8f, 16f);
            if (Random.value < 0.4f) return;

            // Rescans at most every 5 s, or at once when nothing is cached.
            if (choreScanTimer <= 0f || choreValuables.Count + choreCarts.Count == 0)
            {
                choreScanTimer = 5f;
                choreValuables.Clear();
                choreCarts.Clear();
                foreach (ValuableObject v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                    if (v && v.physGrabObject) choreValuables.Add(v.physGrabObject);
                foreach (PhysGrabCart c in Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
                    if (c) choreCarts.Add(c);
            }

            PhysGrabObject pick = null;
            PhysGrabCart pickCart = null;
            // The search reaches 12 m (144 = 12²) by squared 3D distance, limited to 1.6 m up or
            // down. Valuables over 5 kg are skipped.
            float best = 144f;
            foreach (PhysGrabObject o in choreValuables)
            {
                if (!FreeToTake(o) || o.rb.mass > 5f || TakenByAnotherHusk(sim, o)) continue;
                Vector3 d = o.rb.position - sim.Pos;
                if (Mathf.Abs(d.y) > 1.6f || d.sqrMagnitude >= best) continue;
                best = d.sqrMagnitude;
                pick = o;
                pickCart = null;
            }
            foreach (PhysGrabCart cart in choreCarts)
            {
                PhysGrabObject o = cart.GetComponent<PhysGrabObject>();
                if (!FreeToTake(o) || cart.cartBeingPulled || TakenByAnotherHusk(sim, o)) continue;
                Vector3 d = o.rb.position - sim.Pos;
                // A cart's squared distance is weighted by 0.7, so a cart wins at up to about 1.2
                // times the distance of the best valuable (1/√0.7 ≈ 1.195).
                if (Mathf.Abs(d.y) > 1.6f || d.sqrMagnitude * 0.7f >= best) continue;
                best = d.sqrMagnitude * 0.7f;
                pick = o;
                pickCart = cart;
            }
            if (!pick) return;
            sim.ChoreObj = pick;
            sim.ChoreCart = pickCart;
            sim.ChoreHolding = false;
            sim.Repath = 0f;
            // The log names the valuable; a cart is logged only as 'a cart'.
            Plugin.Log.LogInfo($"Stalker {sim.Id} goes to pick up {(pickCart ? "a cart" : pick.name)}.");
        }

        static void DropChore(HuskSim sim)
        {
            sim.ChoreObj = null;
            sim.ChoreCart = null;
            sim.ChoreHolding = false;
            // Dropping any chore waits 8–16 s before the next roll.
            sim.NextChore = Random.Range(8f, 16f);
        }

        // Host: carts are pushed ahead of the husk, small valuables carried in front of it.
        void HoldTick()
        {
            if (!Net.IsHost || huskSims.Count == 0) return;
            foreach (HuskSim sim in huskSims.Values)
            {
                // An object a player has taken or that is gone is skipped here; HuskHostTick drops
                // the chore itself.
                if (!sim.ChoreHolding || !FreeToTake(sim.ChoreObj)) continue;
                PhysGrabObject obj = sim.ChoreObj;
                Rigidbody rb = obj.rb;
                // Forward direction taken from the sim's yaw.
                Vector3 fwd = Quaternion.Euler(0f, sim.Yaw, 0f) * Vector3.forward;
                if (sim.ChoreCart)
                {
                    Vector3 want = sim.Pos + fwd * 1.5f;
                    // Velocity control: the wanted velocity is 5× the offset to a spot 1.5 m
                    // ahead, capped at 4 m/s. A quarter of the gap to the current velocity is
                    // applied each frame, horizontally only, so the cart eases into place.
                    Vector3 push = Vector3.ClampMagnitude((want - rb.position) * 5f, 4f) - rb.linearVelocity;
                    push.y = 0f;
                    rb.AddForce(push * 0.25f, ForceMode.VelocityChange);
                    Transform handle = sim.ChoreCart.handlePoint;
                    if (handle)
                    {
                        Vector3 toHandle = handle.position - rb.position;
                        toHandle.y = 0f;
                        if (toHandle.sqrMagnitude > 0.001f)
                        {
                            // Spins the cart about y so its handle points back toward the husk
                            // (along -forward), blending 30% per frame toward 3× the angle error
                            // in radians per second.
                            float turn = Vector3.SignedAngle(toHandle, -fwd, Vector3.up);
                            Vector3 spin = rb.angularVelocity;
                            spin.y = Mathf.Lerp(spin.y, turn * Mathf.Deg2Rad * 3f, 0.3f);
                            rb.angularVelocity = spin;
                        }
                    }
                    // The cart is let go once it is more than 4 m from its wanted spot (16 = 4²).
                    if ((want - rb.position).sqrMagnitude > 16f) DropChore(sim);
                }
                else
                {
                    // A valuable is held 1.1 m ahead and 1.1 m up, with OverrideZeroGravity(0.2)
                    // renewed every frame it is held. It is let go past 3 m (9 = 3²), and its spin
                    // is damped by 15% per frame.
                    Vector3 want = sim.Pos + fwd * 1.1f + Vector3.up * 1.1f;
                    obj.OverrideZeroGravity(0.2f);
                    Vector3 push = Vector3.ClampMagnitude((want - rb.position) * 6f, 5f) - rb.linearVelocity;
                    rb.AddForce(push * 0.3f, ForceMode.VelocityChange);
                    rb.angularVelocity *= 0.85f;
                    if ((want - rb.position).sqrMagnitude > 9f) DropChore(sim);
                }
            }
        }

        void ComputePath(HuskSim sim, Vector3 goal)
        {
            EnsureFilter();
            var path = new NavMeshPath();
            if (NavMesh.SamplePosition(sim.Pos, out NavMeshHit start, 2.5f, filter)
                && NavMesh.SamplePosition(goal, out NavMeshHit end, 2.5f, filter)
                && NavMesh.CalculatePath(start.position, end.position, filter, path)
                && path.status != NavMeshPathStatus.PathInvalid && path.corners.Length != 0)
            {
                sim.Corners = path.corners.ToList();
                sim.Corner = sim.Corners.Count > 1 ? 1 : 0;
                return;
            }
            sim.Corners = new List<Vector3>();
            sim.Corner = 0;
            sim.Repath = Mathf.Min(sim.Repath, 0.5f);
        }

        // Is there something low overhead (a table, a shelf) at this floor spot?
        static bool LowCover(Vector3 floor)
        {
            for (int i = 0; i < 5; i++)
            {
                // Tests five spots: the point itself and four points 0.25 m around it at 90°
                // steps. Each spot gets a 1.5 m ray up from 0.15 m and a 1.5 m ray down from 1.7
                // m, covering roughly 0.15 to 1.7 m above the floor. The downward ray also finds
                // things the upward ray starts inside, since a ray ignores a collider it starts
                // in.
                Vector3 offset = i == 0 ? Vector3.zero : Quaternion.Euler(0f, i * 90f, 0f) * new Vector3(0.25f, 0f, 0f);
                Vector3 p = floor + offset;
                if (CoverHit(Physics.RaycastNonAlloc(p + Vector3.up * 0.15f, Vector3.up, coverHits, 1.5f, -1, QueryTriggerInteraction.Ignore))) return true;
                if (CoverHit(Physics.RaycastNonAlloc(p + Vector3.up * 1.7f, Vector3.down, coverHits, 1.5f, -1, QueryTriggerInteraction.Ignore))) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the shared coverHits buffer filled by the last RaycastNonAlloc. Hits on players,
        /// tumbling players, enemies, death heads and husks do not count as cover.
        /// </summary>
        static bool CoverHit(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Collider c = coverHits[i].collider;
                if (c && !c.GetComponentInParent<PlayerAvatar>() && !c.GetComponentInParent<PlayerTumble>()
                    && !c.GetComponentInParent<EnemyParent>() && !c.GetComponentInParent<PlayerDeathHead>()
                    && !c.GetComponentInParent<HuskVisual>())
                    return true;
            }
            return false;
        }

        // ---------------- possessed copies ----------------

        public void HostSpawnCommand(PlayerAvatar who)
        {
            // A chat 'spawn' on the host makes a possessed copy of the sender. Each call takes the
            // next id slot, so repeated spawns exist side by side.
            if (!InPlayableLevel() || !who) return;
            int slot = nextCmdSlot;
            nextCmdSlot = nextCmdSlot >= 120 ? 2 : nextCmdSlot + 1;
            int id = DoppelBase * slot + Key(who);
            Vector3 at = who.transform.position;
            Vector3 stand = FindStandSpot(at);
            // A stand spot closer than 1.2 m to the player is searched again from 2 m in front of
            // them.
            if (Vector3.Distance(new Vector3(stand.x, 0f, stand.z), new Vector3(at.x, 0f, at.z)) < 1.2f)
                stand = FindStandSpot(at + who.transform.forward * 2f);
            Vector3 dir = stand - at;
            dir.y = 0f;
            // The copy faces away from the player. When the spot is within 0.2 m, it takes the
            // reverse of the player's facing.
            float yaw = dir.sqrMagnitude > 0.04f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg : who.transform.eulerAngles.y + 180f;
            bool stalk = Plugin.StalkSeconds.Value > 0f && Random.value < Plugin.StalkChance.Value;
            huskSims[id] = new HuskSim { Id = id, Owner = who, Pos = stand, Yaw = yaw, Doppel = true, Stalk = stalk ? Plugin.StalkSeconds.Value : 0f, Stalking = stalk };
            Plugin.Log.LogInfo("Chat spawn: possessed copy of " + SemiFunc.PlayerGetName(who) + " (" + (stalk ? "stalking" : "hunting") + ").");
            Net.All(MsgHuskSpawn, new object[] { id, new[] { stand.x, stand.y, stand.z, yaw, 1f } }, true);
        }

        // Once per level, after extraction: maybe a copy of a living player appears far away.
        void HostMaybeSpawnDoppel()
        {
            // doppelRolled allows a single roll per level, taken on the first tick after
            // extraction is complete.
            if (doppelRolled || !RoundDirector.instance || !RoundDirector.instance.allExtractionPointsCompleted) return;
            doppelRolled = true;
            float chance = Plugin.DoppelChance.Value;
            if (chance <= 0f || Random.value >= chance) return;
            // Only living players who are not possessed can be copied.
            List<PlayerAvatar> players = AlivePlayers().Where(p => !Possessed.Contains(Key(p))).ToList();
            if (players.Count == 0) return;
            PlayerAvatar victim = players[Random.Range(0, players.Count)];
            int id = DoppelBase + Key(victim);
            // The after-extraction copy always uses slot 1 (DoppelBase + key).
            if (huskSims.ContainsKey(id)) return;
            EnsureFilter();
            Vector3 spot = Vector3.zero;
            float farthest = -1f;
            // Tries up to 25 random level points, keeps the one farthest from every player, and
            // stops early once a point is over 25 m away.
            for (int i = 0; i < 25; i++)
            {
                Vector3 point = RandomLevelPoint(Vector3.zero);
                if (point == Vector3.zero || !NavMesh.SamplePosition(point, out NavMeshHit hit, 2f, filter)) continue;
                float d = players.Min(t => Vector3.Distance(t.transform.position, hit.position));
                if (d > farthest)
                {
                    farthest = d;
                    spot = hit.position;
                }
                if (d > 25f) break;
            }
            // farthest stays -1 only when no point landed on the nav mesh, so no copy appears.
            if (farthest < 0f) return;
            float yaw = Random.Range(0f, 360f);
            // WasRunning starts true, so this copy skips the one-time extraction replan in
            // HuskHostTick.
            huskSims[id] = new HuskSim { Id = id, Owner = victim, Pos = spot, Yaw = yaw, Doppel = true, WasRunning = true };
            Plugin.Log.LogInfo($"A possessed copy of {SemiFunc.PlayerGetName(victim)} appears ({farthest:0} m from the nearest player).");
            Net.All(MsgHuskSpawn, new object[] { id, new[] { spot.x, spot.y, spot.z, yaw, 1f } }, true);
        }

        // Host: moves every husk along its route and sends the state out.
        void HuskHostTick()
        {
            if (huskSims.Count == 0) return;
            float dt = Time.deltaTime;
            // counts down every frame, not only on a chore roll, so the chore list is rescanned every 5 s
            choreScanTimer -= dt;
            bool extracted = RoundDirector.instance && RoundDirector.instance.allExtractionPointsCompleted;
            // Targets are living players who are not possessed; velocities and pack slots are
            // built from this list each tick.
            List<PlayerAvatar> targets = AlivePlayers().Where(p => !Possessed.Contains(Key(p))).ToList();
            var removed = new List<int>();
            TrackPlayerVelocities(targets, dt);
            AssignPackSlots(targets);

            var giveUp = new List<HuskSim>();
            // Once extraction is done and every target is in the truck, all husks go down and
            // their simulations end.
            if (extracted && targets.Count > 0 && targets.All(p => p.RoomVolumeCheck && p.RoomVolumeCheck.inTruck))
            {
                foreach (int id in huskSims.Keys.ToList()) Net.All(MsgHuskDown, id, true);
                huskSims.Clear();
                return;
            }

            foreach (var sim in huskSims.Values)
            {
                // A sim is removed when its owner is gone, or when a husk's (not a copy's) owner
                // is alive again.
                if (!sim.Owner || (!sim.Doppel && !sim.Owner.deadSet && !sim.Owner.isDisabled)) { removed.Add(sim.Id); continue; }

                bool stalking = sim.Stalk > 0f;
                if (stalking)
                {
                    sim.Stalk -= dt;
                    if (sim.Stalk <= 0f) Plugin.Log.LogInfo($"Husk {sim.Id} stops pretending - eyes turn blue.");
                }
                else
                {
                    // SinceCatch counts up for hunters only. A HuskGiveUpSeconds of zero or less
                    // turns giving up off.
                    sim.SinceCatch += dt;
                    float give = Plugin.HuskGiveUpSeconds.Value;
                    if (give > 0f && sim.SinceCatch >= give) { giveUp.Add(sim); continue; }
                }

                sim.NextSay -= dt;
                if (sim.NextSay <= 0f)
                {
                    // After the first line, each sim speaks again every 12–26 s.
                    sim.NextSay = Random.Range(12f, 26f);
                    Net.All(MsgHuskChat, new object[] { sim.Id, HuskLine(sim.Owner, stalking) }, true);
                }

                float near = float.MaxValue;
                foreach (var p in targets) { float d = Vector3.Distance(p.transform.position, sim.Pos); if (d < near) near = d; }

                sim.Stalking = stalking;
                if (stalking) StalkChores(sim, dt);
                else if (sim.ChoreObj) DropChore(sim);
                // Grabbing is true for a stalker while it holds its chore, and for a hunter within
                // 3.5 m of any target.
                sim.Grabbing = stalking ? sim.ChoreHolding : near < 3.5f;

                if (sim.ForceRoam > 0f) sim.ForceRoam -= dt;
                // The first tick after extraction forces an immediate replan.
                if (extracted && !sim.WasRunning)
                {
                    sim.WasRunning = true;
                    sim.MapTime = 0f;
                    sim.Repath = 0f;
                }
                // While StalkPause runs, the repath timer is held.
                if (sim.StalkPause > 0f) sim.StalkPause -= dt;
                else
                {
                    sim.Repath -= dt;
                    // An exhausted route is replanned within 0.15 s.
                    if (sim.Corner >= sim.Corners.Count) sim.Repath = Mathf.Min(sim.Repath, 0.15f);
                    if (sim.Repath <= 0f)
                    {
                        PlanRoute(sim, targets, stalking);
                        // Replan intervals are 1.5 s when roaming, 0.5 s when hunting after
                        // extraction, and 1 s otherwise.
                        sim.Repath = sim.Roaming ? 1.5f : extracted ? 0.5f : 1f;
                    }
                }

                bool running = extracted && !stalking;
                // This frame's distance; for example, 3 m/s at a 1/60 s frame gives 0.05 m.
                float step = (running ? Plugin.HuskRunSpeed.Value : Plugin.HuskWalkSpeed.Value) * dt;
                bool toChore = stalking && sim.ChoreObj && !sim.ChoreHolding;
                bool paused = stalking && !toChore && sim.StalkPause > 0f;
                if (paused) step = 0f;

                Vector3 prevPos = sim.Pos;
                // Spends the step along the corners and carries leftover distance past each corner
                // reached, so the husk does not slow down at turns.
                while (step > 0f && sim.Corner < sim.Corners.Count)
                {
                    Vector3 corner = sim.Corners[sim.Corner];
                    Vector3 to = corner - sim.Pos;
                    float len = to.magnitude;
                    if (len <= step)
                    {
                        sim.Pos = corner;
                        sim.Corner++;
                        step -= len;
                    }
                    else
                    {
                        sim.Pos += to / len * step;
                        step = 0f;
                    }
                }

                Vector3 moved = sim.Pos - prevPos;
                moved.y = 0f;
                // Less than 0.3 m/s of horizontal progress counts as standing still unless paused.
                // More than a second of it counts as stuck.
                if (!paused && moved.magnitude < 0.3f * dt) sim.StillTime += dt;
                else sim.StillTime = 0f;
                if (sim.StillTime > 1f)
                {
                    // stuck: wander for a few seconds, then try again
                    sim.StillTime = 0f;
                    sim.ForceRoam = Random.Range(4f, 8f);
                    sim.Roaming = false;
                    sim.Corners = new List<Vector3>();
                    sim.Corner = 0;
                    sim.Repath = 0f;
                    // A chore the husk was still walking toward is given up as well.
                    if (sim.ChoreObj && !sim.ChoreHolding) DropChore(sim);
                }

                // Yaw and mode change only on real movement, so an idle husk keeps its last
                // facing.
                if (moved.sqrMagnitude > 1e-06f)
                {
                    sim.Yaw = Mathf.Atan2(moved.x, moved.z) * Mathf.Rad2Deg;
                    sim.Mode = running ? HuskVisual.ModeRun : HuskVisual.ModeWalk;
                }
                else sim.Mode = HuskVisual.ModeIdle;
            }

            // Removal happens after the loop, because a Dictionary cannot change while it is being
            // enumerated.
            foreach (int id in removed) { huskSims.Remove(id); Net.All(MsgHuskRemove, id, true); }
            foreach (var sim in giveUp)
            {
                huskSims.Remove(sim.Id);
                // A copy just goes down. A husk falls apart at its head: the visual's HeadPosition
                // if the visual exists, else 1.3 m above its feet.
                if (sim.Doppel)
                    Net.All(MsgHuskDown, sim.Id, true);
                else
                {
                    Vector3 head = sim.Pos + Vector3.up * 1.3f;
                    if (huskVisuals.TryGetValue(sim.Id, out var hv) && hv) head = hv.HeadPosition;
                    Plugin.Log.LogInfo($"Husk {sim.Id} caught nobody for {Plugin.HuskGiveUpSeconds.Value:0}s - falling apart.");
                    Net.All(MsgHuskGiveUp, new object[] { sim.Id, new[] { head.x, head.y, head.z } }, true);
                }
            }

            huskSendTimer -= dt;
            if (huskSendTimer <= 0f && huskSims.Count > 0)
            {
                huskSendTimer = 0.1f;    // 10 Hz
                var ids = new int[huskSims.Count];
                // Sends five floats per sim: x, y, z, yaw, and a flags value holding the mode in
                // the low bits, +16 for grabbing and +32 for stalking, stored as a float.
                var data = new float[huskSims.Count * 5];
                int n = 0;
                foreach (var sim in huskSims.Values)
                {
                    ids[n] = sim.Id;
                    data[n*5]   = sim.Pos.x;    data[n*5+1] = sim.Pos.y;  data[n*5+2] = sim.Pos.z;
                    data[n*5+3] = sim.Yaw;
                    data[n*5+4] = sim.Mode | (sim.Grabbing ? 16 : 0) | (sim.Stalking ? 32 : 0);
                    n++;
                }
                Net.All(MsgHuskUpdate, new object[] { ids, data }, false);
            }
        }

        /// <summary>
        /// Builds the visible husk for an id on any machine. An existing visual is returned as is,
        /// and a pending one is activated at the given spot. Otherwise a new one is made from the
        /// owner avatar, found for copies by id modulo DoppelBase.
        /// </summary>
        HuskVisual SpawnHuskVisual(int id, Vector3 pos, float yaw)
        {
            if (!InPlayableLevel()) return null;
            if (huskVisuals.TryGetValue(id, out var have) && have) return have;
            HuskVisual husk;
            if (pendingHusks.TryGetValue(id, out var pending) && pending)
            {
                pendingHusks.Remove(id);
                pending.Activate(pos, yaw);
                husk = pending;
            }
            else
            {
                PlayerAvatar owner = FindAvatar(id >= DoppelBase ? id % DoppelBase : id);
                if (!owner) return null;
                husk = HuskVisual.Create(owner, id, pos, yaw);
            }
            if (husk)
            {
                huskVisuals[id] = husk;
                // The owner's single player twin gives way to the husk's own twins.
                DropTwin(playerTwins, id);
                if (!huskTwins.ContainsKey(id))
                {
                    var twins = new List<ShadowTwin>();
                    // Each offset's x, y and z are passed to SafeTwin as side, back and yaw.
                    foreach (Vector3 o in HuskShadowOffsets)
                    {
                        ShadowTwin twin = SafeTwin(husk.transform, o.x, o.y, o.z);
                        if (twin) twins.Add(twin);
                    }
                    huskTwins[id] = twins;
                }
            }
            return husk;
        }

        /// <summary>
        /// Host state for one husk. Corners and Corner are the route and the index of the next
        /// corner. Repath, Stalk, ForceRoam, StalkPause, NextSay, NextChore and ChoreTimer are
        /// seconds counted down; SinceCatch and StillTime count up. A SlotAngle of NaN means no
        /// pack slot.
        /// </summary>
        class HuskSim
        {
            public int Id;
            public PlayerAvatar Owner;
            public Vector3 Pos;
            public float Yaw;
            public int Mode;
            public bool Grabbing;
            public bool WasRunning;
            public int Corner;
            public float Repath;
            public float MapTime;
            public float SinceCatch;
            public float Stalk;
            public bool Stalking;
            public bool Doppel;
            public bool Roaming;
            public int TargetId;
            public Vector3 Goal;
            public float StillTime;
            public float ForceRoam;
            public PhysGrabObject ChoreObj;
            public PhysGrabCart ChoreCart;
            public bool ChoreHolding;
            public float ChoreTimer;
            public float StalkPause;
            public List<Vector3> Corners = new List<Vector3>();
            public float NextMap = Random.Range(12f, 25f);
            /// <summary>
            /// The first line comes a random 4–10 s after spawning, so husks made together do not
            /// all speak at once.
            /// </summary>
            public float NextSay = Random.Range(4f, 10f);
            public float SlotAngle = float.NaN;
            public float NextChore = Random.Range(5f, 12f);
        }
    }
}
