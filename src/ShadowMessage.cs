/*
 * Shows a transient red text banner that fades in, flickers, jitters and destroys itself after
 * five seconds. Show builds the object, preferring the root canvas of the game's health HUD and
 * falling back to its own overlay canvas. The static active field makes each new message replace
 * the previous one. Update drives the alpha envelope and shake every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VashtaNerada;

/// <summary>
/// A big, glitching, red on-screen message.
/// Built at runtime with no bundled assets, borrowing the game's own HUD font when it is available.
/// </summary>
internal class ShadowMessage : MonoBehaviour
{
    private TextMeshProUGUI text;
    private RectTransform rt;
    /// <summary>
    /// Seconds since the message appeared; drives both the fade and the self-destruct.
    /// </summary>
    private float t;
    private const float Life = 5f;
    /// <summary>
    /// Maximum shake offset, recomputed from the font size in Show.
    /// </summary>
    private float jitter = 2f;
    private static ShadowMessage active;

    public static void Show(string message)
    {
        // Only one message exists at a time; the previous one is removed even if it is mid-fade.
        if (active) Destroy(active.gameObject);

        // Ride the game's own canvas for a render mode + scaler that already work on every screen.
        TextMeshProUGUI reference = HealthUI.instance ? HealthUI.instance.GetComponent<TextMeshProUGUI>() : null;
        Transform parent = null;
        if (reference)
        {
            Canvas found = reference.GetComponentInParent<Canvas>();
            if (found) parent = found.rootCanvas.transform;
        }
        if (!parent)
        {
            GameObject own = new("NeradaMessageCanvas");
            Canvas c = own.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 30000;
            own.AddComponent<CanvasScaler>();
            // The fallback canvas lives six seconds, one longer than the message's five-second
            // life, and its destruction takes the message child with it.
            Destroy(own, 6f);
            parent = own.transform;
        }

        GameObject go = new("NeradaShadowMessage", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ShadowMessage m = go.AddComponent<ShadowMessage>();
        m.rt = (RectTransform)go.transform;
        // Both anchors share a height, so the rect spans the full width and its height comes from
        // sizeDelta.
        m.rt.anchorMin = new Vector2(0f, 0.62f);   // upper third of the screen
        m.rt.anchorMax = new Vector2(1f, 0.62f);
        m.rt.pivot = new Vector2(0.5f, 0.5f);

        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        if (reference)
        {
            tmp.font = reference.font;
            tmp.fontSharedMaterial = reference.fontSharedMaterial;   // shares the game font's atlas = guaranteed glyphs
            tmp.fontStyle = reference.fontStyle;
            tmp.fontSize = reference.fontSize;
            tmp.characterSpacing = reference.characterSpacing;
        }
        else tmp.fontSize = 48f;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.raycastTarget = false;
        tmp.text = message;
        // Shake scales with text size: the 48-point fallback gives 2.4 units.
        m.jitter = tmp.fontSize / 20f;

        // Tall enough that no glyph is clipped.
        m.rt.sizeDelta = new Vector2(0f, tmp.fontSize * 3f);
        m.rt.anchoredPosition = Vector2.zero;

        // Tint the text colour and the font material's face (and glow, if it has one) so every
        // glyph renders red.
        Color red = new(0.90f, 0.04f, 0.04f, 1f);
        tmp.color = red;
        try
        {
            // Reading fontMaterial gives this text its own material instance, so the tint does not
            // touch the game font's shared material; any failure is swallowed so the message still
            // shows.
            Material fm = tmp.fontMaterial;
            fm.SetColor(ShaderUtilities.ID_FaceColor, red);
            if (fm.HasProperty(ShaderUtilities.ID_GlowColor)) fm.SetColor(ShaderUtilities.ID_GlowColor, red);
        }
        catch { }
        m.text = tmp;

        active = m;
        if (HealthUI.instance)
        {
            HealthUI.instance.SemiUISpringShakeX(10f, 30f, 0.4f);
            HealthUI.instance.SemiUITextFlashColor(Color.red, 0.4f);
        }
        if (CameraGlitch.Instance) CameraGlitch.Instance.PlayTiny();
    }

    private void Update()
    {
        t += Time.deltaTime;
        // Fade in over 0.35 s, hold, fade out over the last 1.2 s: at t = 0.175 the value is 0.5,
        // at t = 4.4 it is 0.5, and from 5 s on it is 0.
        float visibility = Mathf.Clamp01(t / 0.35f) * Mathf.Clamp01((Life - t) / 1.2f);
        // About 6% of frames drop to a quarter of the current visibility.
        if (Random.value < 0.06f) visibility *= 0.25f;   // occasional glitch-blink
        if (text) text.alpha = visibility;               // the whole message phases in and out together
        // The position is re-randomised each frame around the anchor, with vertical shake at 60%
        // of horizontal.
        if (rt) rt.anchoredPosition = new Vector2(Random.Range(-jitter, jitter), Random.Range(-jitter, jitter) * 0.6f);
        if (t >= Life) Destroy(gameObject);
    }
}
