// Stand-in for Unity's UI (Canvas, CanvasScaler, Graphic, Image, RawImage) and TextMeshPro's
// TextMeshProUGUI: plain state of what would be drawn on screen.
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Holds the state that UI and TextMeshPro components would draw: colours, text settings, a
    /// canvas's root, and a font material that is copied on first use.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        // The top-most canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c) root = c;
                }
                return root;
            }
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// The body is empty, so no canvas scaling happens here, unlike Unity's CanvasScaler, which
    /// sets a canvas's scale factor.
    /// </summary>
    public class CanvasScaler : MonoBehaviour
    {
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }
}

namespace TMPro
{
    using UnityEngine;

    [System.Flags]
    public enum FontStyles { }
    public enum TextAlignmentOptions { Center = 514 }
    public enum TextWrappingModes { NoWrap = 0 }

    /// <summary>A font: its atlas material.</summary>
    public class TMP_FontAsset : Object
    {
        public Material material;
    }

    public static class ShaderUtilities
    {
        public static int ID_FaceColor = Shader.PropertyToID("_FaceColor");
        public static int ID_GlowColor = Shader.PropertyToID("_GlowColor");
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public FontStyles fontStyle;
        public float fontSize = 36f, characterSpacing;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        Material shared;
        [System.NonSerialized] bool ownMaterial;

        public float alpha
        {
            get => color.a;
            set => color = new Color(color.r, color.g, color.b, value);
        }

        public Material fontSharedMaterial
        {
            get => shared ? shared : (font ? font.material : null);
            set { shared = value; ownMaterial = false; }
        }

        // The first read gives this text its own copy of the shared material.
        public Material fontMaterial
        {
            get
            {
                if (!ownMaterial)
                {
                    Material m = fontSharedMaterial;
                    shared = m ? new Material(m) { name = m.name + " (Instance)" } : new Material(Shader.Find("TextMeshPro/Distance Field"));
                    ownMaterial = true;
                }
                return shared;
            }
        }
    }
}
