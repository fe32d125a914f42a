// Stand-in for the Unity engine's materials, textures, sprites and log. No shader runs: a
// material is the set of properties and keywords it would hand to one.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            int id;
            if (!Ids.TryGetValue(name, out id)) Ids.Add(name, id = Ids.Count + 1);
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties;
        private readonly HashSet<string> keywords;

        public Material(string name)
        {
            this.name = name;
            properties = new Dictionary<int, object>();
            keywords = new HashSet<string>();
        }

        // The copy keeps the source's properties and keywords.
        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<int, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public string[] shaderKeywords
        {
            get { return new List<string>(keywords).ToArray(); }
        }

        public bool HasProperty(string name)
        {
            return properties.ContainsKey(Shader.PropertyToID(name));
        }

        public void SetTexture(string name, Texture texture) { SetTexture(Shader.PropertyToID(name), texture); }
        public void SetTexture(int id, Texture texture) { properties[id] = texture; }
        public Texture GetTexture(string name) { return Get<Texture>(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return Get<Texture>(id); }
        public void SetFloat(string name, float value) { properties[Shader.PropertyToID(name)] = value; }
        public float GetFloat(string name) { return Get<float>(Shader.PropertyToID(name)); }
        public void SetColor(string name, Color value) { properties[Shader.PropertyToID(name)] = value; }
        public Color GetColor(string name) { return Get<Color>(Shader.PropertyToID(name)); }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        private T Get<T>(int id)
        {
            object value;
            return properties.TryGetValue(id, out value) ? (T)value : default(T);
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int anisoLevel { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture2D : Texture
    {
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false, false)
        {
            name = "UnityBlack"
        };

        /// <summary>
        /// Format, mipChain and linear are ignored here and only the size is kept, while Unity's
        /// texture records its format and builds mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the size from a PNG's header chunk; anything that is not a PNG is refused. The
        // pixels themselves are not decoded, as nothing here draws them.
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            // Only PNG is accepted here, while Unity's LoadImage also loads JPG. The size is read
            // big-endian from the header, so bytes 0, 0, 1, 0 at offset 16 give a width of 256.
            if (data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            texture.width = BigEndian(data, 16);
            texture.height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] data, int offset)
        {
            return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
        }
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            return new Sprite { name = "", texture = texture };
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }
}
