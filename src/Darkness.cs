/*
 * Darkens the surroundings of a set of spots: a lazy scene scan collects candidate lights, fire
 * renderers and emissive renderers, and Recompute restores everything, then records and switches
 * off whatever lies within the radius of any spot. The dictionaries keyed by light, halo and
 * renderer hold the state from before darkening, so RestoreAll can put each object back as it was.
 * Enforce re-applies the switch-off between recomputes. Reset is needed when the level changes,
 * because the cached lists hold objects from the scan that built them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VashtaNerada;

/// <summary>
/// Darkness is the cosmetic face of the fog: light and fire near the given spots are snuffed
/// out so the area becomes physically black.
///
/// The scene is scanned once per level for non-directional lights, renderers whose name contains
/// <c>fire</c> or <c>flame</c>, and emissive surfaces. Lights (and their haloes) and fire renderers
/// near a spot are disabled; emissive surfaces are cleared per-renderer with a material property
/// block, and their original blocks are put back on restore.
/// </summary>
internal class Darkness
{
    /// <summary>
    /// Both emission property IDs are written on darkened renderers, so either shader convention
    /// goes black.
    /// </summary>
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");
    private readonly List<Light> allLights = new();
    private readonly List<Renderer> allEmissive = new();
    private readonly List<Renderer> allFire = new();
    /// <summary>
    /// Key is a darkened light, value its enabled state before darkening; Enforce switches the keys
    /// off and RestoreAll writes the values back.
    /// </summary>
    private readonly Dictionary<Light, bool> offLights = new();
    private readonly Dictionary<Behaviour, bool> offHalos = new();
    private readonly Dictionary<Renderer, MaterialPropertyBlock> darkEmissive = new(); // value = original block (or null)
    private readonly Dictionary<Renderer, bool> offFire = new();
    /// <summary>
    /// One reused block writes the black emission; it is cleared after each renderer so values
    /// don't carry into the next.
    /// </summary>
    private readonly MaterialPropertyBlock scratch = new();
    /// <summary>
    /// False until the first Recompute after construction or Reset; Scan sets it, so the scene is
    /// searched at most once per level.
    /// </summary>
    private bool scanned;

    private void Scan()
    {
        scanned = true;
        allLights.Clear();
        allEmissive.Clear();
        allFire.Clear();

        // Inactive objects are included, so lights that are off at scan time can still be darkened
        // and restored later.
        foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Directional lights are skipped, since their position says nothing about what they
            // light.
            if (!light || light.type == LightType.Directional) continue;
            if (!Excluded(light.transform))
                allLights.Add(light);
        }
        foreach (Renderer rd in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!rd || rd.name.StartsWith("Nerada")) continue; // the mod's own objects
            string n = rd.name.ToLowerInvariant();
            // Fire and flame renderers go only into allFire and never into allEmissive, even if
            // their materials glow; after lowercasing, "Torch_Flame" matches.
            if (n.Contains("flame") || n.Contains("fire"))
            {
                if (!Excluded(rd.transform)) allFire.Add(rd);
                continue;
            }

            // Emissive SURFACES (windows, floors, posters): materials with the _EMISSION keyword or a
            // non-black _EmissionColor — realtime lights won't clear these.
            if (rd is ParticleSystemRenderer) continue;
            // One glowing material is enough: the loop breaks after the first, so a renderer is
            // added at most once.
            foreach (Material m in rd.sharedMaterials)
            {
                if (!m) continue;
                bool emission = m.IsKeywordEnabled("_EMISSION");
                if (!emission && m.HasProperty(EmissionColor))
                    emission = m.GetColor(EmissionColor).maxColorComponent > 0.01f;
                if (!emission) continue;
                // The exclusion test waits until a glowing material is found, which keeps the
                // parent lookups off non-emissive renderers; an excluded renderer ends its
                // material loop at once.
                if (Excluded(rd.transform)) break;
                allEmissive.Add(rd);
                break;
            }
        }
        Plugin.Log.LogInfo($"Darkness scan: {allLights.Count} lights, {allEmissive.Count} emissive, {allFire.Count} fire/flame.");
    }

    /// <summary>The player's own body/flashlight and enemies must stay visible.</summary>
    private static bool Excluded(Transform t) =>
        t.GetComponentInParent<PlayerAvatar>(true) != null ||
        t.GetComponentInParent<PlayerAvatarVisuals>(true) != null ||
        t.GetComponentInParent<FlashlightController>(true) != null ||
        t.GetComponentInParent<PlayerDeathHead>(true) != null ||
        t.GetComponentInParent<EnemyParent>(true) != null ||
        t.GetComponentInParent<HuskVisual>(true) != null ||
        t.GetComponentInParent<ShadowTwin>(true) != null ||
        t.GetComponentInParent<ExtractionPoint>(true) != null ||
        t.GetComponentInParent<Canvas>(true) != null; // UI glyphs are emissive too — they must stay

    /// <summary>Restore whatever was darkened and forget the scan.</summary>
    public void Reset()
    {
        // Restoring has to come before clearing, while the dictionaries still reference this
        // level's objects.
        RestoreAll();
        scanned = false;              // rescan for the next (possibly different) level instance
        allLights.Clear(); allEmissive.Clear(); allFire.Clear();
    }

    /// <summary>Recompute which lights/renderers near any spot are dark.</summary>
    public void Recompute(List<Vector3> spots, float radius)
    {
        if (!scanned) Scan();
        // Each recompute starts from the original state, so objects no longer near any spot come
        // back on and recorded values are never the already-darkened ones.
        RestoreAll();

        // Squared distances avoid a square root; a radius of 5 gives r2 = 25.
        float r2 = radius * radius;

        foreach (Light light in allLights)
        {
            if (!light || !Near(light.transform.position, spots, r2)) continue;
            // Only the previous state is recorded here; the actual switch-off happens in Enforce
            // at the end.
            offLights[light] = light.enabled;
            // Light haloes are a separate component on the same object.
            // Turning the Light off doesn't touch the Halo.
            Behaviour halo = light.GetComponent("Halo") as Behaviour;
            if (halo) offHalos[halo] = halo.enabled;
        }

        foreach (Renderer rd in allEmissive)
        {
            if (!rd || !NearBounds(rd.bounds, spots, r2)) continue;
            // A null value records that the renderer had no block of its own, so RestoreAll clears
            // it instead of writing one back.
            MaterialPropertyBlock original = null;
            if (rd.HasPropertyBlock())
            {
                original = new MaterialPropertyBlock();
                rd.GetPropertyBlock(original);
            }
            darkEmissive[rd] = original;

            // Starting from the renderer's current block keeps its other overrides while only the
            // two emission colours are forced black.
            rd.GetPropertyBlock(scratch);
            scratch.SetColor(EmissionColor, Color.black);   // the _EMISSION term in the surface shaders
            scratch.SetColor(EmissiveColor, Color.black);   // HDRP lit
            rd.SetPropertyBlock(scratch);
            scratch.Clear();
        }

        foreach (Renderer rd in allFire)
        {
            if (!rd || !NearBounds(rd.bounds, spots, r2)) continue;
            offFire[rd] = rd.enabled;
        }

        // Lights, halos and fire are recorded above but only switched off here; emissive renderers
        // were already changed in the loop.
        Enforce();
    }

    /// <summary>
    /// Switch off every light, halo and fire renderer currently recorded as darkened, in case
    /// something else turned them back on.
    /// </summary>
    public void Enforce()
    {
        // Destroyed objects fail the Unity null check and are skipped; their entries stay until
        // RestoreAll clears them.
        foreach (Light light in offLights.Keys) if (light) light.enabled = false;
        foreach (Behaviour halo in offHalos.Keys) if (halo) halo.enabled = false;
        foreach (Renderer rd in offFire.Keys) if (rd) rd.enabled = false;       // fire roots
        // darkEmissive clears are SetPropertyBlock-based and therefore already dominant.
    }

    public void RestoreAll()
    {
        // Each object gets its own recorded state back, so one that was already off before
        // darkening stays off.
        foreach (var kv in offLights) if (kv.Key) kv.Key.enabled = kv.Value;
        foreach (var kv in offHalos) if (kv.Key) kv.Key.enabled = kv.Value;
        foreach (var kv in offFire) if (kv.Key) kv.Key.enabled = kv.Value;
        foreach (var kv in darkEmissive)
            if (kv.Key) kv.Key.SetPropertyBlock(kv.Value); // null = back to the material's own values
        offLights.Clear(); offHalos.Clear(); offFire.Clear(); darkEmissive.Clear();
    }

    /// <summary>
    /// Distance is measured in the XZ plane only, so height is ignored: a light at (3, 10, 4) is
    /// near a spot at the origin with radius 5, since 9 + 16 = 25 ≤ 25. An empty spot list gives
    /// false.
    /// </summary>
    private static bool Near(Vector3 p, List<Vector3> spots, float r2)
    {
        foreach (Vector3 s in spots)
        {
            float dx = s.x - p.x, dz = s.z - p.z;
            if (dx * dx + dz * dz <= r2) return true;
        }
        return false;
    }

    /// <summary>XZ distance from the NEAREST POINT OF THE BOUNDS to a spot — a renderer is inside the zone when any part of it is.</summary>
    private static bool NearBounds(Bounds b, List<Vector3> spots, float r2)
    {
        foreach (Vector3 s in spots)
        {
            // Per axis the gap is how far the spot lies outside the bounds, or 0 inside them:
            // bounds x 2..4 with spot x 6 give dx = 2, and spot x 3 gives 0.
            float dx = Mathf.Max(b.min.x - s.x, 0f, s.x - b.max.x);
            float dz = Mathf.Max(b.min.z - s.z, 0f, s.z - b.max.z);
            if (dx * dx + dz * dz <= r2) return true;
        }
        return false;
    }

}
