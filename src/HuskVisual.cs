/*
 * Builds a husk from a downed player's avatar. Snapshot records paths to the arm, grabber, voice
 * anchor, mesh root, map anchor and eyes on the live avatar. It then clones a stored standing
 * copy, or the avatar itself, into an inactive holder, strips the clone down to renderers, gives
 * it its own materials and finds those parts again on the clone by path. Activate must run before
 * the husk is seen: it unparents the clone, destroys the holder, attaches a TTS voice, picks clips
 * and adds a kinematic capsule. SetState feeds network targets, Update eases the body toward them,
 * LateUpdate samples a clip and poses the arm, map and claws by hand, and FallApart turns the
 * visible meshes into timed physics pieces. Standing copies sit in a static dictionary under one
 * hidden, inactive holder until ClearTemplates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

namespace VashtaNerada
{
    /// <summary>
    /// A Nerada husk: a copy of a player's body that walks with the animator's own clips, talks through the player's TTS prefab and falls apart when it is destroyed. Everything on the copy that moves or thinks is stripped.
    /// </summary>
    internal class HuskVisual : MonoBehaviour
    {
        /// <summary>
        /// Set by Snapshot from its id argument and used in the clone's name and in log lines.
        /// </summary>
        public int Id;
        public PlayerAvatar Owner;
        /// <summary>
        /// Set once by Activate; it blocks a second activation and makes FallApart ignore a husk
        /// that was only snapshotted.
        /// </summary>
        public bool Activated;
        public float ActivatedAt;

        public Vector3 Position => transform.position;
        /// <summary>
        /// Falls back to 1.3 units above the root when no TTS anchor was found on the clone at the
        /// recorded path.
        /// </summary>
        public Vector3 HeadPosition => ttsHead ? ttsHead.position : transform.position + Vector3.up * 1.30f;

        /// <summary>
        /// Cached property id, so OwnMaterials can zero the overlay on any shader that has it
        /// without a string lookup per material.
        /// </summary>
        static readonly int OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");

        // standing copies of players, keyed by player
        static readonly Dictionary<int, GameObject> templates = new Dictionary<int, GameObject>();
        /// <summary>
        /// Inactive parent of all standing copies, created on first capture; because it is
        /// inactive, its children neither run nor render.
        /// </summary>
        static GameObject templateHolder;

        /// <summary>
        /// Returns null when the owner or its visuals are missing. Paths are taken on the live
        /// avatar before cloning because the clone's transforms are new objects. A part that is not
        /// under the visuals root yields a null path and is simply not looked up on the clone. The
        /// result stays inactive under its holder until Activate.
        /// </summary>
        public static HuskVisual Snapshot(PlayerAvatar owner, int id)
        {
            PlayerAvatarVisuals a = owner ? owner.playerAvatarVisuals : null;
            if (!a) return null;
            string rightArmPath = null, grabberPath = null, targetPath = null, clawsPath = null;
            // Defaults for an avatar without a right arm: a zero base pose, and -60 and -80
            // degrees about X for the map and grab poses.
            Vector3 basePose = Vector3.zero, mapPose = new Vector3(-60, 0, 0), grabPose = new Vector3(-80, 0, 0);
            PlayerAvatarRightArm arm = a.playerAvatarRightArm;
            if (arm && arm.rightArmTransform)
            {
                rightArmPath = PathFrom(a.transform, arm.rightArmTransform);
                basePose = arm.basePose;
                mapPose = arm.mapPose;
                grabPose = arm.grabberPose;
                grabberPath = PathFrom(a.transform, arm.grabberTransform);
                targetPath = PathFrom(a.transform, arm.grabberTransformTarget);
                clawsPath = PathFrom(a.transform, arm.grabberClawParent);
            }
            // The TTS and mesh paths stay null when the avatar lacks those parts, which later
            // skips the voice anchor and the mesh reactivation.
            string ttsPath = a.TTSTransform ? PathFrom(a.transform, a.TTSTransform) : null;
            string meshPath = a.meshParent ? PathFrom(a.transform, a.meshParent.transform) : null;
            string mapPath = null;
            if (owner.mapToolController && owner.mapToolController.FollowTransformClient)
                mapPath = PathFrom(a.transform, owner.mapToolController.FollowTransformClient);
            // eyes and pupils, found again on the copy by their path
            List<string> eyes = new List<string>();
            if (a.playerEyes)
                foreach (Transform t in new[] { a.playerEyes.eyeLeft, a.playerEyes.eyeRight, a.playerEyes.pupilLeft, a.playerEyes.pupilRight })
                {
                    if (!t) continue;
                    string p = PathFrom(a.transform, t);
                    if (p != null) eyes.Add(p);
                }

            GameObject holder = new GameObject("NeradaHuskHolder");
            // The holder starts inactive, so the clone is hidden and its scripts do not start
            // while Strip removes them.
            holder.SetActive(false);
            // without a standing copy the player's current body is cloned instead
            int key = NeradaDirector.Key(owner);
            // The second test also rejects an entry whose copy was destroyed, since a destroyed
            // Unity object compares as false.
            bool fromOwn = templates.TryGetValue(key, out GameObject tpl) && tpl;
            GameObject go = UnityEngine.Object.Instantiate(fromOwn ? tpl : a.gameObject, holder.transform);
            go.name = "NeradaHusk_" + id;
            go.transform.position = a.transform.position;
            go.transform.rotation = a.transform.rotation;
            // A standing copy already carries the world scale taken at capture. The live body's
            // world scale is used otherwise because the holder is a fresh object with unit scale.
            go.transform.localScale = fromOwn ? tpl.transform.localScale : a.transform.lossyScale;
            Strip(go);

            // The prefab pose is needed only for a clone of the live body, which may be in any
            // pose; a standing copy is already upright.
            Transform rest = fromOwn ? null : FindRestVisuals();
            if (fromOwn)
                Plugin.Log.LogInfo($"Husk {id} built from {SafeName(owner)}'s standing copy.");
            if (rest)
            {
                // every part gets the prefab's standing pose back
                int fixedParts = RestPose(rest, go.transform);
                // take the prefab's scale when the player's differs from it noticeably
                Vector3 want = a.transform.lossyScale, have = rest.lossyScale;
                // Example: a wanted y scale of 1.10 against a prefab's 1.00 is a 0.10 ratio error,
                // above 0.05, so the prefab scale is used; 1.03 would keep the player's scale. The
                // Max with 1e-4 avoids dividing by a zero prefab axis.
                if (Mathf.Abs(want.x / Mathf.Max(have.x, 1e-4f) - 1f) > 0.05f
                    || Mathf.Abs(want.y / Mathf.Max(have.y, 1e-4f) - 1f) > 0.05f
                    || Mathf.Abs(want.z / Mathf.Max(have.z, 1e-4f) - 1f) > 0.05f)
                    go.transform.localScale = have;
                Plugin.Log.LogInfo($"Husk body reset to standing pose ({fixedParts} parts).");
            }
            else if (!fromOwn)
                Plugin.Log.LogWarning("No standing copy or player prefab - husk keeps the pose it died in.");
            // The mesh root is forced active on the clone, whatever its state was on the source.
            if (!string.IsNullOrEmpty(meshPath))
            {
                Transform meshRoot = go.transform.Find(meshPath);
                if (meshRoot) meshRoot.gameObject.SetActive(true);
            }
            // Runs after Strip and RestPose; the eye recolouring in RevealEyes later edits these
            // private copies, so the player's own materials are left untouched.
            OwnMaterials(go);

            // The clone's hierarchy is still inactive, so this component's Update and LateUpdate
            // do not run until Activate.
            HuskVisual v = go.AddComponent<HuskVisual>();
            v.holder = holder;
            v.Id = id;
            v.Owner = owner;
            v.anim = go.GetComponent<Animator>();
            v.basePose = basePose;
            v.mapPose = mapPose;
            v.grabPose = grabPose;
            // Find returns null for any path that no longer resolves on the clone, and every later
            // use of these fields checks for null.
            if (rightArmPath != null) v.rightArm = go.transform.Find(rightArmPath);
            if (grabberPath != null) v.grabberTransform = go.transform.Find(grabberPath);
            if (targetPath != null) v.grabberTarget = go.transform.Find(targetPath);
            if (clawsPath != null) v.grabberClawParent = go.transform.Find(clawsPath);
            // the player's claws start on - show none
            if (v.grabberClawParent) v.grabberClawParent.gameObject.SetActive(false);
            v.ttsHead = ttsPath != null ? go.transform.Find(ttsPath) : null;
            // Renderers under each eye or pupil are collected, inactive ones included; Activate
            // adds any further renderer that carries a material Eyes.IsEyeMaterial accepts.
            foreach (string p in eyes)
            {
                Transform t = go.transform.Find(p);
                if (t) v.eyeRenderers.AddRange(t.GetComponentsInChildren<Renderer>(true));
            }

            // The map model is cloned into its own inactive holder so it is stripped before it can
            // run. It is then moved under the clone's map anchor at identity and left off, and
            // Animate shows and scales it by mapBlend. Destroying mapHolder afterwards leaves the
            // map alone because the map has already been reparented.
            if (mapPath != null && owner.mapToolController.VisualTransform)
            {
                Transform anchor = go.transform.Find(mapPath);
                if (anchor)
                {
                    GameObject mapHolder = new GameObject("NeradaMapHolder");
                    mapHolder.SetActive(false);
                    GameObject map = UnityEngine.Object.Instantiate(owner.mapToolController.VisualTransform.gameObject, mapHolder.transform);
                    Strip(map);
                    OwnMaterials(map);
                    map.transform.SetParent(anchor, false);
                    map.transform.localPosition = Vector3.zero;
                    map.transform.localRotation = Quaternion.identity;
                    map.transform.localScale = Vector3.one;
                    map.SetActive(false);
                    v.mapVisual = map;
                    UnityEngine.Object.Destroy(mapHolder);
                }
            }
            return v;
        }

        /// <summary>
        /// Any exception from the name lookup yields the word player, so logging never interrupts
        /// building.
        /// </summary>
        static string SafeName(PlayerAvatar a) { try { return SemiFunc.PlayerGetName(a); } catch { return "player"; } }

        /// <summary>
        /// True only when a copy exists under the key and has not been destroyed.
        /// </summary>
        public static bool HasTemplate(int key) { return templates.TryGetValue(key, out GameObject t) && t; }

        /// <summary>
        /// Takes a standing copy of a player to serve as their husk later. The copy is stripped like a husk, kept inactive and hidden, and replaces any earlier copy under the same key.
        /// </summary>
        public static void CaptureTemplate(PlayerAvatar owner, int key)
        {
            PlayerAvatarVisuals a = owner ? owner.playerAvatarVisuals : null;
            if (!a) return;
            if (!templateHolder)
            {
                templateHolder = new GameObject("NeradaStandingCopies");
                templateHolder.SetActive(false);
                // With HideAndDontSave, the holder is hidden from the hierarchy view and is not
                // destroyed by a scene load, so the copies persist until ClearTemplates.
                templateHolder.hideFlags = HideFlags.HideAndDontSave;
            }
            // Destroy takes effect at frame end, so the old and new copies coexist briefly under
            // the holder; only the new one is stored.
            if (templates.TryGetValue(key, out GameObject old) && old)
            {
                DestroyMaterials(old, 0f);
                UnityEngine.Object.Destroy(old);
            }
            GameObject go = UnityEngine.Object.Instantiate(a.gameObject, templateHolder.transform);
            go.name = "NeradaStanding_" + key;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // The holder sits at the origin with unit scale, so this local scale equals the
            // player's world scale, which Snapshot later copies onto the husk.
            go.transform.localScale = a.transform.lossyScale;
            Strip(go);
            // Clearing property blocks drops the live body's per-renderer overrides, so the copy
            // draws with its material values alone.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(null);
            // every renderer gets its own material instances, so the copy shares none with the player
            OwnMaterials(go);
            templates[key] = go;
            Plugin.Log.LogInfo($"Standing copy of {SafeName(owner)} taken.");
        }

        /// <summary>
        /// The holder itself is kept and reused by the next capture.
        /// </summary>
        public static void ClearTemplates()
        {
            foreach (GameObject go in templates.Values)
                if (go)
                {
                    DestroyMaterials(go, 0f);
                    UnityEngine.Object.Destroy(go);
                }
            templates.Clear();
        }

        /// <summary>
        /// Cached after the first successful lookup. A failed lookup is not cached, so every husk
        /// cloned from a live body tries again.
        /// </summary>
        static Transform restVisuals;

        /// <summary>
        /// The standing body, taken from the network manager's player prefab, or else from any player avatar outside a scene or from the resources.
        /// </summary>
        static Transform FindRestVisuals()
        {
            if (restVisuals) return restVisuals;
            GameObject prefab = null;
            // The sources are tried in turn and their exceptions are swallowed. A PlayerAvatar
            // whose scene is not valid is a loaded asset rather than a scene instance.
            try { if (NetworkManager.instance) prefab = NetworkManager.instance.playerAvatarPrefab; } catch { }
            if (!prefab)
                foreach (PlayerAvatar owned in Resources.FindObjectsOfTypeAll<PlayerAvatar>())
                    if (owned && !owned.gameObject.scene.IsValid()) { prefab = owned.gameObject; break; }
            if (!prefab)
                try { prefab = Resources.Load<GameObject>("PlayerAvatar"); } catch { }
            if (!prefab) return null;
            PlayerAvatar p = prefab.GetComponent<PlayerAvatar>();
            PlayerAvatarVisuals v = p ? p.playerAvatarVisuals : null;
            // When the avatar component has no visuals reference, the first visuals component
            // anywhere in the prefab is used, inactive ones included.
            if (!v) v = prefab.GetComponentInChildren<PlayerAvatarVisuals>(true);
            restVisuals = v ? v.transform : null;
            return restVisuals;
        }

        /// <summary>
        /// Matches parts by name at every level and copies the prefab's local pose onto them: the husk inherits whatever pose the body was in, and without this it walks around holding that pose.
        /// </summary>
        static int RestPose(Transform rest, Transform target)
        {
            int moved = 0;
            // Each target child is claimed at most once, so siblings with the same name pair up in
            // order: the second rest child named X meets the second target child named X.
            HashSet<Transform> used = new HashSet<Transform>();
            for (int i = 0; i < rest.childCount; i++)
            {
                Transform rc = rest.GetChild(i);
                Transform tc = null;
                for (int j = 0; j < target.childCount; j++)
                {
                    Transform tt = target.GetChild(j);
                    if (tt.name == rc.name && !used.Contains(tt)) { tc = tt; break; }
                }
                // A rest child without a partner is skipped along with its whole subtree; target
                // children without a partner keep their pose.
                if (!tc) continue;
                used.Add(tc);
                tc.localPosition = rc.localPosition;
                tc.localRotation = rc.localRotation;
                tc.localScale = rc.localScale;
                // Counts this part plus every part matched below it: a root with two matched
                // children, each having three matched descendants, returns 8.
                moved += 1 + RestPose(rc, tc);
            }
            return moved;
        }

        /// <summary>
        /// Does nothing on a second call. Unparenting with worldPositionStays keeps the clone's
        /// world scale, and it takes the clone out of the holder before the holder's deferred
        /// destroy.
        /// </summary>
        public void Activate(Vector3 pos, float yaw)
        {
            if (Activated) return;
            Activated = true;
            ActivatedAt = Time.time;
            transform.SetParent(null, true);
            transform.position = pos;
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            if (holder) UnityEngine.Object.Destroy(holder);
            gameObject.SetActive(true);
            // Renderers are scanned including inactive ones. Eye renderers lose their property
            // blocks and shadows and are added once to the list that RevealEyes recolours.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                bool eye = false;
                foreach (var m in r.sharedMaterials) if (Eyes.IsEyeMaterial(m)) eye = true;
                if (eye)
                {
                    r.SetPropertyBlock(null);
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    if (!eyeRenderers.Contains(r)) eyeRenderers.Add(r);
                }
            }
            PlayerVoiceChat v = Owner ? Owner.voiceChat : null;
            if (v && v.TTSprefab)
            {
                // The voice is parented to the head anchor when there is one, so speech comes from
                // the head. It goes through the owner's TTS mixer group, is fully 3D and has its
                // pitch dropped to 0.82.
                GameObject t = UnityEngine.Object.Instantiate(v.TTSprefab, ttsHead ? ttsHead : transform);
                t.transform.localPosition = Vector3.zero;
                tts = t.GetComponent<TTSVoice>();
                AudioSource s = t.GetComponent<AudioSource>();
                if (s)
                {
                    if (v.mixerTTSSound) s.outputAudioMixerGroup = v.mixerTTSSound;
                    s.spatialBlend = 1f;
                    s.pitch = 0.82f;
                }
            }
            SetupAnimation();
            AddBodyCollider();
            // The first targets and lastPos equal the spawn point, so the first measured speed is
            // zero. hasTarget stays false until SetState, so the body holds still until then.
            targetPos = pos;
            targetYaw = yaw;
            lastPos = pos;
        }

        /// <summary>
        /// Snapshot and Activate in one call; returns null when the owner has no visuals.
        /// </summary>
        public static HuskVisual Create(PlayerAvatar owner, int id, Vector3 pos, float yaw)
        {
            HuskVisual v = Snapshot(owner, id);
            if (v) v.Activate(pos, yaw);
            return v;
        }

        /// <summary>
        /// Also removes the holder of a husk that was never activated; the this check makes a call
        /// on an already destroyed husk do nothing.
        /// </summary>
        public void DestroyHusk()
        {
            if (holder) UnityEngine.Object.Destroy(holder);
            if (this && gameObject)
            {
                // a husk that never woke gets no OnDestroy, so its materials go here
                if (!Activated) DestroyMaterials(gameObject, 0f);
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// The husk's own materials go with it, however it is destroyed; a collapsed husk's go later,
        /// with its last piece.
        /// </summary>
        void OnDestroy()
        {
            if (!Collapsed) DestroyMaterials(gameObject, 0f);
        }

        /// <summary>
        /// Removes scripts, joints, physics, audio, lights and particles from a copy, leaving only what is drawn.
        /// </summary>
        internal static void Strip(GameObject go)
        {
            // Three passes, because Unity will not remove a component that another one still
            // requires; a later pass catches it once its dependant is gone. Dependants are listed
            // first (joints before rigidbodies, audio filters before audio sources), and the
            // HuskVisual itself is kept.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!b || b is HuskVisual) continue;
                    try { UnityEngine.Object.DestroyImmediate(b); } catch { }
                }
                RemoveAll<Joint>(go, false);
                RemoveAll<Collider>(go, false);
                RemoveAll<Rigidbody>(go, true);
                RemoveAll<AudioLowPassFilter>(go, false);
                RemoveAll<AudioHighPassFilter>(go, false);
                RemoveAll<AudioReverbFilter>(go, false);
                RemoveAll<AudioEchoFilter>(go, false);
                RemoveAll<AudioDistortionFilter>(go, false);
                RemoveAll<AudioChorusFilter>(go, false);
                RemoveAll<AudioSource>(go, true);
                RemoveAll<Light>(go, false);
                RemoveAll<ParticleSystem>(go, true);
                RemoveAll<ParticleSystemRenderer>(go, true);
            }
        }

        /// <summary>
        /// With guarded set, a failing destroy is caught and the loop carries on; otherwise an
        /// exception ends this call and the Strip that made it.
        /// </summary>
        static void RemoveAll<T>(GameObject go, bool guarded) where T : Component
        {
            foreach (T c in go.GetComponentsInChildren<T>(true))
            {
                if (!c) continue;
                if (!guarded) { UnityEngine.Object.DestroyImmediate(c); continue; }
                try { UnityEngine.Object.DestroyImmediate(c); } catch { }
            }
        }

        /// <summary>
        /// Gives every renderer its own material instances with the colour overlay off, and turns shadow-only renderers into normal ones.
        /// </summary>
        static void OwnMaterials(GameObject go)
        {
            // Maps each source material to one copy, so within this object renderers that shared a
            // material still share one copy, and each material is duplicated once per call.
            Dictionary<Material, Material> owned = new Dictionary<Material, Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m) continue;
                    if (!owned.TryGetValue(m, out Material copy))
                    {
                        copy = new Material(m) { name = m.name + " (Husk)" };
                        // The overlay is zeroed only where the shader has that property.
                        if (copy.HasProperty(OverlayAmount)) copy.SetFloat(OverlayAmount, 0f);
                        owned[m] = copy;
                    }
                    mats[i] = copy;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Destroys the materials of every renderer under go, which OwnMaterials made its own, so
        /// they go with the copy that holds them.
        /// </summary>
        static void DestroyMaterials(GameObject go, float delay)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m) UnityEngine.Object.Destroy(m, delay);
        }

        /// <summary>
        /// Builds a slash-separated path from root down to t, without root's own name, in the form
        /// Transform.Find expects: Head under Body under root gives Body/Head. Returns null when t
        /// is not below root.
        /// </summary>
        static string PathFrom(Transform root, Transform t)
        {
            if (!t) return null;
            List<string> parts = new List<string>();
            for (; t && t != root; t = t.parent) parts.Insert(0, t.name);
            if (t != root) return null;
            return string.Join("/", parts);
        }

        /// <summary>
        /// The inactive parent from Snapshot; destroyed by Activate, DestroyHusk or FallApart.
        /// </summary>
        GameObject holder;
        Animator anim;
        Transform rightArm;
        Transform ttsHead;
        /// <summary>
        /// Euler angles for the right arm's local rotation, which Animate blends between;
        /// grabPose's initial value is replaced by Snapshot.
        /// </summary>
        Vector3 basePose, mapPose;
        Vector3 grabPose = new Vector3(-80, 0, 0);
        /// <summary>
        /// Blend weights from 0 to 1, moved toward their targets at fixed rates in Animate.
        /// </summary>
        float mapBlend, grabBlend;
        GameObject mapVisual;
        readonly List<Renderer> eyeRenderers = new List<Renderer>();
        TTSVoice tts;

        Transform grabberTransform, grabberTarget, grabberClawParent;
        float clawSpin;

        /// <summary>
        /// Indexed by ModeIdle, ModeWalk and ModeRun, each clip with its own time; ModeMap has no
        /// entry and plays the idle clip.
        /// </summary>
        readonly AnimationClip[] clips = new AnimationClip[3];
        readonly float[] clipTime = new float[3];
        int currentClip;

        /// <summary>
        /// Whether the husk is stalking, as sent with its state. A husk that is not stalking gets its eyes lit.
        /// </summary>
        public bool Stalking { get; private set; } = true;

        /// <summary>
        /// One of these arrives in the low four bits of the network mode.
        /// </summary>
        public const int ModeIdle = 0, ModeWalk = 1, ModeRun = 2, ModeMap = 3;

        /// <summary>
        /// A clip whose name contains any of these is never picked, whatever the search word:
        /// Idle_Crouch matches idle but is rejected by crouch. Matching is by lower-case substring.
        /// </summary>
        static readonly string[] BadClipWords = { "crawl", "crouch", "tumbl", "slide", "jump", "fall", "turn", "grab", "menu", "flat", "talk", "lobby", "death", "dead", "impulse", "land", "hurt" };

        /// <summary>
        /// Words are tried in order, and for each word the clips in controller order, so an earlier
        /// word wins: with walk and move, any acceptable walk clip beats a move clip.
        /// </summary>
        static AnimationClip PickClip(AnimationClip[] all, params string[] words)
        {
            foreach (string word in words)
                foreach (AnimationClip c in all)
                {
                    if (!c) continue;
                    string n = c.name.ToLowerInvariant();
                    if (n.Contains(word) && !BadClipWords.Any(b => n.Contains(b))) return c;
                }
            return null;
        }

        GameObject bodyCollider;
        bool revealed;
        Light eyeLight;

        public bool Collapsed { get; private set; }

        /// <summary>
        /// Lights the eyes once: eye materials glow in the husk blue, the pupils go black, and a light is put on the face.
        /// </summary>
        void RevealEyes()
        {
            if (revealed) return;
            revealed = true;
            foreach (Renderer r in eyeRenderers)
            {
                if (!r) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (Eyes.IsPupilMaterial(m)) Eyes.BlackMaterial(m);
                    else if (Eyes.IsEyeMaterial(m)) Eyes.GlowMaterial(m, Eyes.HuskBlue);
                }
            }
            AddEyeGlow();
        }

        /// <summary>
        /// One point light at the centre of the eyes, or on the head when no eye was found. It is removed when the body collapses.
        /// </summary>
        void AddEyeGlow()
        {
            Vector3 at = Vector3.zero;
            int n = 0;
            // The light goes at the mean of the eye renderers' world bounds centres; eyes centred
            // at x -0.03 and 0.03 put it at x 0.
            foreach (Renderer r in eyeRenderers) if (r) { at += r.bounds.center; n++; }
            GameObject g = new GameObject("Husk Eye Glow");
            g.transform.SetParent(ttsHead ? ttsHead : transform, false);
            if (n > 0) g.transform.position = at / n;
            else g.transform.localPosition = ttsHead ? Vector3.zero : new Vector3(0, 1.4f, 0.2f);
            eyeLight = g.AddComponent<Light>();
            eyeLight.type = LightType.Point;
            eyeLight.color = new Color(0.25f, 0.65f, 1f);
            eyeLight.range = 1.4f;
            eyeLight.intensity = 1.6f;
            eyeLight.shadows = LightShadows.None;
        }

        /// <summary>
        /// Gives the husk a body: a kinematic capsule sized from the player's own collider, corrected for the husk's scale.
        /// </summary>
        void AddBodyCollider()
        {
            // Falls back to a capsule of height 1.6 and radius 0.3 when the owner has no collision
            // collider.
            CapsuleCollider model = Owner && Owner.playerAvatarCollision ? Owner.playerAvatarCollision.Collider : null;
            float height = model ? model.height : 1.6f, radius = model ? model.radius : 0.3f;
            bodyCollider = new GameObject("HuskBody");
            bodyCollider.layer = 0;
            bodyCollider.transform.SetParent(transform, false);
            Vector3 s = transform.lossyScale;
            // Collider sizes are in the local space of a child of the husk, so dividing by the
            // husk's scale gives back the player's world size: height 1.6 on a husk scaled 0.8 is
            // stored as 2.0. Radius uses the x scale only, and the 0.001 floor keeps a zero scale
            // from dividing by zero.
            float vs = Mathf.Max(Mathf.Abs(s.y), 1e-3f), hs = Mathf.Max(Mathf.Abs(s.x), 1e-3f);
            CapsuleCollider c = bodyCollider.AddComponent<CapsuleCollider>();
            c.direction = 1;
            c.height = height / vs;
            c.radius = radius / hs;
            // The centre is half the height up, so the capsule's base sits at the husk's root.
            c.center = new Vector3(0f, height * 0.5f / vs, 0f);
            Rigidbody rb = bodyCollider.AddComponent<Rigidbody>();
            // Kinematic, so it blocks other bodies but moves only with the husk's transform.
            rb.isKinematic = true;
        }

        /// <summary>
        /// Breaks the body: every visible mesh part comes free as a loose physics piece and tumbles outward, the pieces vanish after a while, then the body goes.
        /// </summary>
        public void FallApart()
        {
            if (Collapsed || !Activated) return;
            Collapsed = true;
            if (bodyCollider) UnityEngine.Object.Destroy(bodyCollider);
            if (eyeLight) UnityEngine.Object.Destroy(eyeLight.gameObject);
            if (mapVisual) mapVisual.SetActive(false);
            if (grabberClawParent) grabberClawParent.gameObject.SetActive(false);
            List<GameObject> pieces = new List<GameObject>();
            // Only renderers active in the hierarchy are taken; disabled, particle and shadow-only
            // ones are skipped.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(false))
            {
                if (!r || !r.enabled || r is ParticleSystemRenderer || r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
                GameObject piece;
                Bounds b;
                SkinnedMeshRenderer s = r as SkinnedMeshRenderer;
                if (s != null)
                {
                    if (!s.sharedMesh) continue;
                    Mesh baked = new Mesh();
                    // the baked mesh is this piece's alone and goes with it, which is gone by 17 s
                    UnityEngine.Object.Destroy(baked, 17f);
                    // The bake captures the current animated pose with the renderer's scale
                    // applied, so the piece gets no scale of its own; a failed bake skips that
                    // renderer.
                    try { s.BakeMesh(baked, true); } catch { continue; }
                    piece = new GameObject(r.name + " (piece)");
                    piece.transform.SetPositionAndRotation(s.transform.position, s.transform.rotation);
                    piece.AddComponent<MeshFilter>().sharedMesh = baked;
                    piece.AddComponent<MeshRenderer>().sharedMaterials = s.sharedMaterials;
                    b = baked.bounds;
                    s.enabled = false;
                }
                else if (r is MeshRenderer mr)
                {
                    MeshFilter f = mr.GetComponent<MeshFilter>();
                    if (!f || !f.sharedMesh) continue;
                    piece = new GameObject(r.name + " (piece)");
                    piece.transform.SetPositionAndRotation(mr.transform.position, mr.transform.rotation);
                    // A plain mesh is shared rather than baked, so the piece copies the world
                    // scale instead.
                    piece.transform.localScale = mr.transform.lossyScale;
                    piece.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                    piece.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                    b = f.sharedMesh.bounds;
                    mr.enabled = false;
                }
                else continue;
                // The box fits the mesh's local bounds and is at least 0.03 on each side, so flat
                // parts still collide.
                BoxCollider col = piece.AddComponent<BoxCollider>();
                col.center = b.center;
                col.size = Vector3.Max(b.size, Vector3.one * 0.03f);
                Rigidbody rb = piece.AddComponent<Rigidbody>();
                rb.mass = 0.3f;
                rb.linearDamping = 0.4f;
                rb.angularDamping = 0.4f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                // The push points away from a spot 0.9 above the root, with its vertical part
                // folded upward and cut to 30%: a piece 0.5 below that spot gets +0.15 instead of
                // -0.5, so the main push is sideways and slightly up.
                Vector3 outward = piece.transform.position - (transform.position + Vector3.up * 0.9f);
                outward.y = Mathf.Abs(outward.y) * 0.3f;
                rb.AddForce(outward.normalized * UnityEngine.Random.Range(0.4f, 1.4f) + UnityEngine.Random.insideUnitSphere * 0.5f, ForceMode.VelocityChange);
                rb.AddTorque(UnityEngine.Random.insideUnitSphere * 4f, ForceMode.VelocityChange);
                pieces.Add(piece);
            }
            foreach (GameObject piece in pieces)
                UnityEngine.Object.Destroy(piece, UnityEngine.Random.Range(14f, 17f));
            // the pieces draw with the body's materials, so those go with the last piece
            DestroyMaterials(gameObject, 17f);
            Plugin.Log.LogInfo($"Husk {Id} fell apart into {pieces.Count} pieces.");
            // The body goes a quarter second later; its converted renderers are already off, so
            // only what did not become a piece stays visible until then.
            UnityEngine.Object.Destroy(gameObject, 0.25f);
            if (holder) UnityEngine.Object.Destroy(holder);
        }

        void SetupAnimation()
        {
            // The animator serves only as a source of clips: once they are picked it is turned
            // off, and Animate samples them directly. Distinct drops clips used by several states.
            if (!anim) return;
            RuntimeAnimatorController rac = anim.runtimeAnimatorController;
            AnimationClip[] all = rac ? rac.animationClips.Distinct().ToArray() : new AnimationClip[0];
            clips[ModeIdle] = PickClip(all, "idle", "stand");
            clips[ModeWalk] = PickClip(all, "walk", "move");
            clips[ModeRun] = PickClip(all, "sprint", "run");
            // Missing clips are borrowed in a fixed order (walk from run, run from walk, then idle
            // from walk), so a controller with only a run clip plays it in all three modes.
            if (!clips[ModeWalk]) clips[ModeWalk] = clips[ModeRun];
            if (!clips[ModeRun]) clips[ModeRun] = clips[ModeWalk];
            if (!clips[ModeIdle]) clips[ModeIdle] = clips[ModeWalk];
            Plugin.Log.LogInfo("Husk clips -> idle: " + (clips[ModeIdle] ? clips[ModeIdle].name : "-")
                + ", walk: " + (clips[ModeWalk] ? clips[ModeWalk].name : "-")
                + ", run: " + (clips[ModeRun] ? clips[ModeRun].name : "-"));
            anim.enabled = false;
        }

        // Movement of the body itself. Caught up instantly when the target jumps far instead of sliding across the level.

        int mode;
        bool grabbing;
        Vector3 targetPos;
        float targetYaw;
        bool hasTarget;
        float speedHint;
        Vector3 lastPos;

        /// <summary>
        /// netMode packs three fields: bits 0 to 3 are the mode, bit 4 is grabbing and bit 5 is
        /// stalking. For example, 50 is 32+16+2, a run while grabbing and stalking; 1 is a walk
        /// without stalking, which lights the eyes.
        /// </summary>
        public void SetState(Vector3 pos, float yaw, int netMode)
        {
            targetPos = pos;
            targetYaw = yaw;
            hasTarget = true;
            grabbing = (netMode & 16) != 0;
            mode = netMode & 15;
            Stalking = (netMode & 32) != 0;
            if (!Stalking && !Collapsed) RevealEyes();
        }

        public void Say(string text)
        {
            // Nothing happens without a voice from Activate; failures are logged, not thrown.
            if (!tts) return;
            try { tts.TTSSpeakNow(text, false, "en-US"); }
            catch (Exception e) { Plugin.Log.LogWarning("Husk TTS failed: " + e.Message); }
        }

        void Update()
        {
            if (Collapsed) return;
            UpdateMove();
        }

        void UpdateMove()
        {
            if (hasTarget)
            {
                Vector3 p = transform.position;
                // Beyond 5 units (25 squared) the body snaps to the target. Closer, it closes 10
                // times deltaTime of the gap each frame, about a sixth of it at 60 fps.
                if ((targetPos - p).sqrMagnitude > 25f)
                    transform.position = targetPos;
                else
                    transform.position = Vector3.Lerp(p, targetPos, Time.deltaTime * 10f);
                // Only yaw is eased; pitch and roll are always reset to zero.
                float yaw = Mathf.LerpAngle(transform.eulerAngles.y, targetYaw, Time.deltaTime * 8f);
                transform.rotation = Quaternion.Euler(0, yaw, 0);
            }
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Speed is measured from actual movement, snaps included, then smoothed by 6 times dt,
            // so at 60 fps one frame's jump moves the hint only a tenth of the way.
            float spd = (transform.position - lastPos).magnitude / dt;
            lastPos = transform.position;
            speedHint = Mathf.Lerp(speedHint, spd, dt * 6f);
        }

        /// <summary>
        /// Runs after Update, so the clip is sampled on the body after it has moved.
        /// </summary>
        void LateUpdate()
        {
            if (Collapsed) return;
            Animate();
        }

        /// <summary>
        /// Walks the model's own clips: the right arm is blended to its pose by hand after the clip is sampled, every other bone keeps the sampled value.
        /// </summary>
        void Animate()
        {
            float dt = Time.deltaTime;
            // ModeMap and any unknown mode fall back to the idle clip.
            int want = mode == ModeRun ? ModeRun : (mode == ModeWalk ? ModeWalk : ModeIdle);
            if (want != currentClip)
            {
                currentClip = want;
                // Switching restarts the new clip from its start; the old clip's time is left as
                // it was.
                clipTime[want] = 0f;
            }
            AnimationClip clip = clips[currentClip];
            if (clip)
            {
                float speed = 1f;
                // Playback rate follows measured speed against the configured speed: with a walk
                // setting of 2 and a measured 3, the walk clip would play at 1.5, clamped to 1.4.
                if (currentClip == ModeWalk) speed = Mathf.Clamp(speedHint / Mathf.Max(0.1f, Plugin.HuskWalkSpeed.Value), 0.6f, 1.4f);
                else if (currentClip == ModeRun) speed = Mathf.Clamp(speedHint / Mathf.Max(0.1f, Plugin.HuskRunSpeed.Value), 0.7f, 1.4f);
                else if (mode == ModeMap) speed = 0.5f;
                float len = Mathf.Max(clip.length, 0.01f);
                // Time wraps at the clip length, so every clip loops.
                clipTime[currentClip] = (clipTime[currentClip] + dt * speed) % len;
                Transform t = transform;
                Vector3 pos = t.position;
                Quaternion rot = t.rotation;
                Vector3 scale = t.localScale;
                // SampleAnimation also writes the root's transform, so position, rotation and
                // scale are saved before and restored after; otherwise the clip would override the
                // movement from UpdateMove.
                clip.SampleAnimation(gameObject, clipTime[currentClip]);
                t.position = pos;
                t.rotation = rot;
                t.localScale = scale;
            }
            // The map blends in over a third of a second and the grab over a quarter; grabbing is
            // ignored while the map mode is on.
            mapBlend = Mathf.MoveTowards(mapBlend, mode == ModeMap ? 1f : 0f, dt * 3f);
            grabBlend = Mathf.MoveTowards(grabBlend, grabbing && mode != ModeMap ? 1f : 0f, dt * 4f);
            if (rightArm)
            {
                // The arm goes from base toward map, then from that result toward grab, each eased
                // with SmoothStep; the result overwrites what the clip wrote to this bone.
                Vector3 toMap = Vector3.LerpUnclamped(basePose, mapPose, Mathf.SmoothStep(0f, 1f, mapBlend));
                rightArm.localEulerAngles = Vector3.LerpUnclamped(toMap, grabPose, Mathf.SmoothStep(0f, 1f, grabBlend));
            }
            if (mapVisual)
            {
                bool on = mapBlend > 0.05f;
                if (mapVisual.activeSelf != on) mapVisual.SetActive(on);
                if (on) mapVisual.transform.localScale = Vector3.one * Mathf.SmoothStep(0f, 1f, mapBlend);
            }
            if (grabberTransform && grabberTarget)
            {
                // The grabber follows its target's position and scale at once, and its rotation
                // with frame-rate independent smoothing: about 34% of the remaining angle per
                // frame at 60 fps.
                grabberTransform.position = grabberTarget.position;
                grabberTransform.localScale = grabberTarget.localScale;
                grabberTransform.rotation = Quaternion.Slerp(grabberTransform.rotation, grabberTarget.rotation, 1f - Mathf.Exp(-25f * dt));
            }
            if (grabberClawParent)
            {
                bool on = grabBlend > 0.05f;
                if (grabberClawParent.gameObject.activeSelf != on) grabberClawParent.gameObject.SetActive(on);
                if (on)
                {
                    // Claws spin at 350 degrees a second, wrapped at 360, and grow with the grab
                    // blend.
                    clawSpin = (clawSpin + 350f * dt) % 360f;
                    grabberClawParent.localScale = Vector3.one * Mathf.SmoothStep(0f, 1f, grabBlend);
                    grabberClawParent.localRotation = Quaternion.Euler(0, 0, clawSpin);
                }
            }
        }
    }
}
