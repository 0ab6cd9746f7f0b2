/*
 * Builds a top-sorted overlay canvas with two stretched children: a procedurally drawn radial
 * alpha texture for the tunnel and a plain black image drawn after it. Callers drive both layers
 * through the setters. Create is the way to build it, since it allocates the texture and pixel
 * buffer that SetTunnel writes into.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VashtaNerada;

/// <summary>
/// A full-screen overlay with two layers: a tunnel-vision vignette that closes in towards the
/// centre, and a black fade over everything.
/// </summary>
internal class PossessionOverlay : MonoBehaviour
{
    private const int TexSize = 128;

    private RawImage tunnel;
    private Image black;
    private Texture2D tunnelTex;
    /// <summary>
    /// Starting at -1 makes the first SetTunnel call always redraw.
    /// </summary>
    private float tunnelAmount = -1f;
    private Color32[] px;

    public static PossessionOverlay Create()
    {
        GameObject go = new("NeradaPossessionOverlay");
        Canvas c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 32000;
        PossessionOverlay m = go.AddComponent<PossessionOverlay>();
        m.tunnelTex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        m.px = new Color32[TexSize * TexSize];

        m.tunnel = MakeChild<RawImage>(go.transform, "Tunnel");
        m.tunnel.texture = m.tunnelTex;
        m.tunnel.raycastTarget = false;
        m.SetTunnel(0f);

        // Created after the tunnel, so the black layer draws on top of it.
        m.black = MakeChild<Image>(go.transform, "Black");
        m.black.color = new Color(0f, 0f, 0f, 0f);
        m.black.raycastTarget = false;

        return m;
    }

    private static T MakeChild<T>(Transform parent, string name) where T : Graphic
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// 0 = a clear ellipse reaching beyond the screen;
    /// 1 = only the center remains, with a soft dissolving edge.
    /// The radial gradient is recomputed only when the amount materially changes.
    /// </summary>
    public void SetTunnel(float amount)
    {
        amount = Mathf.Clamp01(amount);
        // Changes under 0.004 are ignored, so the 128×128 texture is not rebuilt and uploaded
        // every frame.
        if (Mathf.Abs(amount - tunnelAmount) < 0.004f) return;
        tunnelAmount = amount;

        // Radii are in the -1..1 coordinates below, where corners sit near 1.41: amount 0 keeps
        // the screen clear out to 1.25, fading to 1.7, while amount 1 gives inner -0.25 and outer
        // 0.2, so even the centre is partly dark.
        float innerR = Mathf.Lerp(1.25f, -0.25f, amount);
        float outerR = innerR + 0.45f;
        for (int y = 0; y < TexSize; y++)
            for (int x = 0; x < TexSize; x++)
            {
                // Pixel centres are mapped to -1..1; the texture is stretched to the screen's
                // aspect, so the circle appears as an ellipse.
                float nx = (x + 0.5f) / TexSize * 2f - 1f;
                float ny = (y + 0.5f) / TexSize * 2f - 1f;
                float d = Mathf.Sqrt(nx * nx + ny * ny);
                float t = Mathf.InverseLerp(innerR, outerR, d);
                t = t * t * (3f - 2f * t);          // smoothstep
                // Only alpha varies; colour is always black, so the gradient just darkens what
                // lies beneath.
                px[y * TexSize + x] = new Color32(0, 0, 0, (byte)(t * 255f));
            }
        tunnelTex.SetPixels32(px);
        tunnelTex.Apply();
    }

    /// <summary>
    /// The alpha is clamped to 0..1; 0 leaves the view untouched.
    /// </summary>
    public void SetBlack(float a) => black.color = new Color(0f, 0f, 0f, Mathf.Clamp01(a));
}
