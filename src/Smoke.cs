/*
 * Spawns a one-shot copy of the game's player death smoke at a point. The smoke system comes from
 * the given avatar, or else from any PlayerDeathEffects in the scene. It is cloned under an
 * inactive holder, stripped of scripts, detached, placed, played without looping and destroyed
 * after ten seconds. Any exception is logged as a warning instead of propagating.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace VashtaNerada;

/// <summary>
/// A smoky puff played at a world position, cloned from the game's own player death smoke.
/// </summary>
internal static class Smoke
{
    /// <summary>
    /// One smoky puff at a world position, cloned from the game's own. Always a new, detached copy,
    /// so it stays where it was played instead of following the player.
    /// </summary>
    public static void Puff(PlayerAvatar source, Vector3 at)
    {
        try
        {
            ParticleSystem smoke = source && source.playerDeathEffects ? source.playerDeathEffects.smokeParticles : null;
            // Fallback for a null avatar or one without death effects; inactive objects are
            // searched too.
            if (!smoke) smoke = Object.FindAnyObjectByType<PlayerDeathEffects>(FindObjectsInactive.Include)?.smokeParticles;
            if (!smoke) return;

            GameObject holder = new("NeradaSmokeHolder");
            holder.SetActive(false);   // so Awake cannot Play() it into thin air

            // Instantiated under an inactive parent, the clone stays inactive, so none of its
            // scripts run before they are destroyed.
            GameObject clone = Object.Instantiate(smoke.gameObject, holder.transform);

            // The clone is a bare particle system: strip every script it carried, then detach it.
            foreach (MonoBehaviour script in clone.GetComponentsInChildren<MonoBehaviour>(true))
                Object.DestroyImmediate(script);
            clone.transform.SetParent(null, false);

            // Lifted 0.4 units above the given point.
            clone.transform.position = at + Vector3.up * 0.4f;
            clone.transform.rotation = Quaternion.identity;
            Object.Destroy(holder);
            // Revive the whole tree first, THEN play.
            clone.SetActive(true);

            // A puff is a puff: every stage is forced to one shot so it ends on its own.
            foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                m.loop = false;
                // Child stages that were inactive in the source are switched on as well.
                ps.gameObject.SetActive(true);
            }
            ParticleSystem root = clone.GetComponent<ParticleSystem>();
            // Play(true) starts the child systems along with the root.
            if (root) root.Play(true);

            // The clone is removed after ten seconds whether or not every stage has finished.
            Object.Destroy(clone, 10f);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Smoke puff failed: " + e.Message);
        }
    }
}
