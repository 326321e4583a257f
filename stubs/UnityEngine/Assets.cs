// Plain stand-in of the Unity engine (UnityEngine): textures, sprites, fonts, materials, audio,
// cameras, canvases, colliders and physics queries. Nothing is rendered or played: each keeps
// what it was given, so the host can read it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private static Texture2D _white;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "white" };
                    _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return _white;
            }
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => _pixels = colors.Select(c => (Color)c).ToArray();
        /// <summary>
        /// Apply does nothing in this stub; in Unity it uploads the pixels set on the texture to
        /// the graphics card, so here they live only in the stub's own array.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border, name = texture?.name ?? "" };
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        /// <summary>
        /// Any name gives a new shader here, while Unity's Shader.Find gives null for a shader it
        /// can't find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new();
        public Shader shader { get; set; }
        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor(Shader.PropertyToID("_Color"), value); }
        public bool HasProperty(int id) => id == Shader.PropertyToID("_Color") || _colors.ContainsKey(id);
        public Color GetColor(int id) => _colors.TryGetValue(id, out var c) ? c : Color.white;
        public void SetColor(int id, Color c) => _colors[id] = c;
        /// <summary>
        /// The keyword is ignored here, while Unity turns the shader keyword on for this material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; color = source?.color ?? Color.white; }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new() { name = fontnames.FirstOrDefault() ?? "" };
    }

    public class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    /// <summary>Keeps what it was asked to play: Played lists each clip with its volume.</summary>
    public class AudioSource : Behaviour
    {
        public readonly List<(AudioClip Clip, float Volume)> Played = new();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying { get; private set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public void Play() { if (clip != null) { Played.Add((clip, volume)); isPlaying = true; } }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) Played.Add((c, volume * volumeScale)); }
        public void Stop() => isPlaying = false;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any camera the search finds is returned here, while Unity's Camera.main is the first
        /// enabled camera tagged MainCamera, or null when there is none.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;

        /// <summary>A pin-hole projection through the camera's transform.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float z = local.z == 0 ? 1e-4f : local.z;
            return new Vector3(Screen.width / 2f + local.x / z * f, Screen.height / 2f + local.y / z * f, local.z);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas { get { var c = this; for (var p = transform.parent; p != null; p = p.parent) { var pc = p.GetComponent<Canvas>(); if (pc != null) c = pc; } return c; } }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        public float GetAlpha() => _alpha;
        public void SetAlpha(float alpha) => _alpha = alpha;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        /// <summary>
        /// Material and sharedMaterial are one object in this stub, while in Unity reading material
        /// makes a copy for this renderer alone; materials and sharedMaterials differ from Unity
        /// the same way.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// Always a unit box at the object's position here, while Unity's Renderer.bounds encloses
        /// the rendered mesh in world space.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.one);
    }

    public class MeshRenderer : Renderer { }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new() { value = v };
        private static readonly string[] Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net",
            "character_ghost", "piece_nonsolid", "character_noenv", "vehicle",
        };

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The point of the bounds nearest to the given one.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            return Vector3.Max(b.min, Vector3.Min(b.max, position));
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    /// <summary>A mesh collider: its bounds stand for its shape.</summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds : new Bounds(transform.TransformPoint(sharedMesh.bounds.center), Vector3.Scale(transform.lossyScale, sharedMesh.bounds.size));

        /// <summary>A ray straight down hits the top of the bounds.</summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            Bounds b = bounds;
            hit = default;
            bool inside = ray.origin.x >= b.min.x && ray.origin.x <= b.max.x && ray.origin.z >= b.min.z && ray.origin.z <= b.max.z;
            if (!inside || ray.direction.y >= 0f || ray.origin.y < b.max.y || ray.origin.y - b.max.y > maxDistance) return false;
            hit = new RaycastHit { point = new Vector3(ray.origin.x, b.max.y, ray.origin.z), normal = Vector3.up, distance = ray.origin.y - b.max.y, collider = this };
            return true;
        }
    }

    /// <summary>A box: its world bounds are its centre and size, scaled and moved by its transform,
    /// axis-aligned.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new(transform.TransformPoint(center), Abs(Vector3.Scale(transform.lossyScale, size)));
        private static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class Rigidbody : Component
    {
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public static void SyncTransforms() { }

        /// <summary>Every enabled collider of an active object whose bounds meet the box (axis-aligned).</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) =>
            OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity, -1);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation) =>
            OverlapBoxNonAlloc(center, halfExtents, results, orientation, -1);

        /// <summary>
        /// The orientation is ignored and colliders are tested by their bounds, while Unity rotates
        /// the box and tests the colliders' real shapes.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            var box = new Bounds(center, halfExtents * 2f);
            int n = 0;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (n >= results.Length) break;
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.bounds.Intersects(box)) results[n++] = c;
            }
            return n;
        }

        /// <summary>
        /// Always a miss in this stub, while Unity's Physics.Raycast tests the ray against the
        /// scene's colliders on the mask's layers.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int mask)
        {
            hit = default;
            return false;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) => this.oldName = oldName;
        public string oldName { get; }
    }
}
