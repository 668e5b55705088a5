// Stand-in for Unity's assets: textures, sprites, sounds, meshes, materials and asset bundles.
// Sound is a device: what plays is printed with its clip, volume and pitch. An AssetBundle here
// is a zip: each .wav or .ogg entry is an AudioClip and each .png a Texture2D, named by the
// entry's file name without its extension; a file that isn't a zip gives a null bundle.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mipChain are ignored and no pixels are stored, whereas Unity's Texture2D
        /// allocates a pixel buffer of that format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        // Takes the size from a PNG's header; false for anything that isn't a PNG.
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Unity also decodes JPG data and loads the pixels; here a JPG gives false, and a PNG
            // changes only width and height.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = BigEndian(data, 16);
            height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect and pivot are ignored here, while a Unity sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        private bool _playing;
        public float spatialBlend { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            _playing = true;
            Speaker.Play(name, clip, volumeScale, 1f);
        }

        public void Stop()
        {
            if (_playing) Console.WriteLine($"♪ {name}: stopped");
            _playing = false;
        }
    }

    // The sound device.
    public static class Speaker
    {
        public static void Play(string source, AudioClip clip, float volume, float pitch) =>
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "♪ {0}: {1} (volume {2}, pitch {3})",
                source, clip != null ? clip.name : "nothing", volume, pitch));
    }

    public sealed class AssetBundleCreateRequest
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public sealed class AssetBundleRequest
    {
        public Object[] allAssets { get; internal set; }
    }

    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _assets = new();

        /// <summary>
        /// The whole zip is read before this returns, unlike Unity, which loads the bundle in the
        /// background.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            try
            {
                using var zip = ZipFile.OpenRead(path);
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (var entry in zip.Entries)
                {
                    var name = Path.GetFileNameWithoutExtension(entry.Name);
                    switch (Path.GetExtension(entry.Name).ToLowerInvariant())
                    {
                        case ".wav" or ".ogg":
                            bundle._assets.Add(new AudioClip { name = name });
                            break;
                        case ".png":
                            using (var s = entry.Open())
                            using (var m = new MemoryStream())
                            {
                                s.CopyTo(m);
                                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                                if (tex.LoadImage(m.ToArray())) bundle._assets.Add(tex);
                            }
                            break;
                    }
                }
                request.assetBundle = bundle;
            }
            catch (InvalidDataException) { }
            return request;
        }

        public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object =>
            new() { allAssets = _assets.OfType<T>().ToArray<Object>() };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public int[] triangles { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// There is at most one material here, while a Unity renderer can hold several.
        /// </summary>
        public Material[] sharedMaterials => sharedMaterial == null ? Array.Empty<Material>() : new[] { sharedMaterial };
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This gives a shader for any name, even an unknown one, where Unity's Shader.Find returns
        /// null.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        public Shader shader { get; }

        // A material has the properties that its shader's colours were given.
        public Material(Shader shader, params string[] colorProperties)
        {
            this.shader = shader;
            foreach (var p in colorProperties) _colors[p] = new Color(1, 1, 1, 1);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public bool HasProperty(string property) => _colors.ContainsKey(property);
        public void SetColor(string property, Color color) => _colors[property] = color;
        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : default;
    }
}
