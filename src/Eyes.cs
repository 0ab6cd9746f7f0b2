/*
 * Recolours eye renderers and materials of player avatars. Black and Restore work through
 * per-renderer property blocks on everything under the four PlayerEyes transforms, and Restore
 * drops the block entirely. BlackMaterial and GlowMaterial instead walk every property of a
 * material's shader and rewrite the given material itself, so they affect every renderer that uses
 * it. The Is*Material helpers recognise eye and pupil materials by name.
 */
using UnityEngine;

namespace VashtaNerada;

/// <summary>
/// Shut and dark eyes on another player's avatar — the visible marker that they belong to the cloud.
/// Uses per-renderer material property blocks that are dropped again when the override ends, so
/// the shared materials are not modified.
/// </summary>
internal static class Eyes
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int OverlayId = Shader.PropertyToID("_ColorOverlay");
    private static readonly int OverlayAmountId = Shader.PropertyToID("_ColorOverlayAmount");

    /// <summary>A bright blue with a channel above 1, so it glows.</summary>
    public static readonly Color HuskBlue = new(0.25f, 0.75f, 1.6f, 1f);

    /// <summary>Force a material as black — not merely dark. Every colour property is set to
    /// black, every 2D texture to the black texture, and emission is switched off.</summary>
    public static void BlackMaterial(Material m)
    {
        if (!m) return;
        Shader sh = m.shader;
        // Walking the shader's property list covers colour and texture properties under any name,
        // not only the IDs above.
        int n = sh.GetPropertyCount();
        for (int i = 0; i < n; i++)
        {
            int id = sh.GetPropertyNameId(i);
            switch (sh.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Color: m.SetColor(id, Color.black); break;
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    // Only 2D textures are replaced; other texture slots keep their values.
                    if (sh.GetPropertyTextureDimension(i) == UnityEngine.Rendering.TextureDimension.Tex2D)
                        m.SetTexture(id, Texture2D.blackTexture);   // null is not "black"
                    break;
            }
        }
        // The overlay amount is forced to 1 when the shader has it, matching what the
        // property-block path in Black sets.
        if (m.HasProperty(OverlayAmountId)) m.SetFloat(OverlayAmountId, 1f);
        m.DisableKeyword("_EMISSION");
    }

    /// <summary>
    /// Paint a material a colour across EVERY colour it has — emission, tint, flat overlay — at full
    /// strength, with textures set to white and emission at three times the colour.
    /// </summary>
    public static void GlowMaterial(Material m, Color c)
    {
        if (!m) return;
        Shader sh = m.shader;
        int n = sh.GetPropertyCount();
        for (int i = 0; i < n; i++)
        {
            int id = sh.GetPropertyNameId(i);
            switch (sh.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Color: m.SetColor(id, c); break;
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    if (sh.GetPropertyTextureDimension(i) == UnityEngine.Rendering.TextureDimension.Tex2D)
                        m.SetTexture(id, Texture2D.whiteTexture);
                    break;
            }
        }
        // The overlay colour is written again by ID here, independent of the property loop above.
        if (m.HasProperty(OverlayId)) m.SetColor(OverlayId, c);
        if (m.HasProperty(OverlayAmountId)) m.SetFloat(OverlayAmountId, 1f);

        m.EnableKeyword("_EMISSION");
        // Marks the emission as realtime for global illumination.
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        // Emission ends at three times the colour, overwriting the plain value the loop set:
        // HuskBlue gives (0.75, 2.25, 4.8).
        if (m.HasProperty(EmissionId)) m.SetColor(EmissionId, c * 3f);
    }

    public static bool IsPupilMaterial(Material m)
    {
        return m && m.name.Contains("Player Avatar - Pupil");
    }

    public static bool IsEyeMaterial(Material m)
    {
        // Pupil materials count as eye materials too, so anything IsPupilMaterial accepts is also
        // accepted here.
        return m && (m.name.Contains("Player Avatar - Eye") || m.name.Contains("Player Avatar - Pupil"));
    }

    private static System.Collections.Generic.IEnumerable<Renderer> EyeRenderers(PlayerEyes e)
    {
        if (!e) yield break;
        // Left and right eyes and pupils, each with every renderer beneath it, inactive ones
        // included; a missing transform is skipped.
        foreach (Transform t in new[] { e.eyeLeft, e.eyeRight, e.pupilLeft, e.pupilRight })
        {
            if (!t) continue;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) yield return r;
        }
    }

    /// <summary>Black the eyes on every renderer in the list — eye transforms or whole avatars.</summary>
    public static void Black(System.Collections.Generic.IEnumerable<Renderer> renderers)
    {
        MaterialPropertyBlock block = new();
        foreach (Renderer r in renderers)
        {
            if (!r) continue;
            // Reading the existing block first keeps any other overrides already on the renderer.
            r.GetPropertyBlock(block);
            block.SetColor(ColorId, Color.black);       // Standard
            block.SetColor(BaseColorId, Color.black);   // URP/HDRP Lit
            block.SetColor(EmissionId, Color.black);    // emission glow must be cleared too
            block.SetTexture(MainTexId, Texture2D.blackTexture); // null is NOT black: the texture's own pattern would stay
            block.SetColor(OverlayId, Color.black);
            block.SetFloat(OverlayAmountId, 1f);
            r.SetPropertyBlock(block);
            // Cleared so the next renderer's block is read fresh.
            block.Clear();
        }
    }

    public static void Black(PlayerAvatar a)
    {
        if (a && a.playerAvatarVisuals)
            Black(EyeRenderers(a.playerAvatarVisuals.playerEyes));
    }

    /// <summary>Remove the eye overrides — the avatar redraws from its own materials.</summary>
    public static void Restore(PlayerAvatar a)
    {
        if (!a || !a.playerAvatarVisuals) return;
        foreach (Renderer r in EyeRenderers(a.playerAvatarVisuals.playerEyes))
        {
            // A null block removes every per-renderer override on these renderers, including any
            // not set by Black.
            if (r) r.SetPropertyBlock(null);
        }
    }
}
