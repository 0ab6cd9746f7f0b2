// Stand-in for UnityEngine's renderers, meshes, textures and lights: plain state (materials,
// property blocks, bounds, pixels, light settings). Nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None }

    /// <summary>Materials, shadow mode, a per-renderer property block and world bounds.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material[] mats = new Material[0];
        [NonSerialized] bool ownMats;                 // a copy (Instantiate) makes its own instances again
        [NonSerialized] MaterialPropertyBlock block;  // property blocks are not copied by Instantiate

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); ownMats = false; }
        }

        public Material sharedMaterial
        {
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; ownMats = false; }
        }

        // Reading material(s) gives this renderer its own copies once, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!ownMats)
                {
                    for (int i = 0; i < mats.Length; i++)
                        if (mats[i]) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
                    ownMats = true;
                }
                return (Material[])mats.Clone();
            }
        }

        public Material material => mats.Length > 0 ? materials[0] : null;

        public bool HasPropertyBlock() => block != null;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block != null) dest.CopyFrom(block);
            else dest.Clear();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        protected virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);

        // The local box's eight corners taken to world space, enclosed in an axis-aligned box.
        public Bounds bounds
        {
            get
            {
                Bounds b = LocalBounds();
                Transform t = transform;
                Vector3 s = t.lossyScale, min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + new Vector3((i & 1) == 0 ? -b.extents.x : b.extents.x,
                        (i & 2) == 0 ? -b.extents.y : b.extents.y, (i & 4) == 0 ? -b.extents.z : b.extents.z);
                    Vector3 w = t.position + t.rotation * new Vector3(c.x * s.x, c.y * s.y, c.z * s.z);
                    min = new Vector3(Mathf.Min(min.x, w.x), Mathf.Min(min.y, w.y), Mathf.Min(min.z, w.z));
                    max = new Vector3(Mathf.Max(max.x, w.x), Mathf.Max(max.y, w.y), Mathf.Max(max.z, w.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f && f.sharedMesh ? f.sharedMesh.bounds : base.LocalBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        protected override Bounds LocalBounds() => sharedMesh ? sharedMesh.bounds : base.LocalBounds();

        // No bones move here, so the pose is the shared mesh; useScale applies the world scale.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Vector3 s = useScale ? transform.lossyScale : Vector3.one;
            Bounds b = sharedMesh.bounds;
            mesh.bounds = new Bounds(new Vector3(b.center.x * s.x, b.center.y * s.y, b.center.z * s.z),
                new Vector3(Mathf.Abs(b.size.x * s.x), Mathf.Abs(b.size.y * s.y), Mathf.Abs(b.size.z * s.z)));
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>A mesh is only its local bounds here.</summary>
    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
    }

    /// <summary>Keeps its pixels; Apply has nothing to upload.</summary>
    public class Texture2D : Texture
    {
        static Texture2D black, white;
        Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            pixels = new Color32[width * height];
        }

        public static Texture2D blackTexture => black ??= Filled(new Color32(0, 0, 0, 0));
        public static Texture2D whiteTexture => white ??= Filled(new Color32(255, 255, 255, 255));

        static Texture2D Filled(Color32 c)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Array.Fill(t.pixels, c);
            return t;
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() { }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    /// <summary>A light's halo; the game finds it with GetComponent("Halo").</summary>
    public class Halo : Behaviour
    {
    }

    public partial class GameObject
    {
        static Material defaultMaterial;

        // A unit sphere's mesh, a renderer with the shared default material and a sphere collider, as in Unity.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<SphereCollider>();
            return go;
        }
    }
}
