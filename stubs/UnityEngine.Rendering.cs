// Stand-in for the Unity engine's rendering, kept as data: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, size;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private int[] indices = new int[0];

        public Vector3[] normals;
        public Vector2[] uv;
        public Vector4[] tangents;
        public Bounds bounds;

        public Vector3[] vertices
        {
            // The stored array itself is handed out in this stub, whereas Unity's vertices getter
            // returns a copy.
            get => positions;
            set => positions = value;
        }

        public int[] triangles
        {
            get => indices;
            set
            {
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= positions.Length))
                {
                    // Unity does not throw here; it logs an error and does not set the triangles.
                    throw new ArgumentException("Mesh.triangles is out of bounds of the vertices of " + name);
                }
                indices = value;
            }
        }

        // Each vertex's tangent is the direction in which its texture's u grows.
        public void RecalculateTangents()
        {
            var sums = new Vector3[positions.Length];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                Vector3 e1 = positions[b] - positions[a], e2 = positions[c] - positions[a];
                float u1 = uv[b].x - uv[a].x, v1 = uv[b].y - uv[a].y, u2 = uv[c].x - uv[a].x, v2 = uv[c].y - uv[a].y;
                float area = u1 * v2 - u2 * v1;
                if (Math.Abs(area) < 1e-12f)
                {
                    continue;
                }
                Vector3 direction = (e1 * v2 - e2 * v1) / area;
                sums[a] += direction;
                sums[b] += direction;
                sums[c] += direction;
            }
            tangents = new Vector4[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                Vector3 n = normals[i], t = (sums[i] - n * Vector3.Dot(n, sums[i])).normalized;
                // The w component is always 1 in this stub, while Unity sets it to 1 or -1 by the
                // handedness of the texture space.
                tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default;
                return;
            }
            var min = new Vector3(positions.Min(p => p.x), positions.Min(p => p.y), positions.Min(p => p.z));
            var max = new Vector3(positions.Max(p => p.x), positions.Max(p => p.y), positions.Max(p => p.z));
            bounds = new Bounds { center = (min + max) / 2f, size = max - min };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;

        /// <summary>Not a Unity API: loads a shader with the properties it has, as a scene that uses it would.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            loaded[name] = this;
        }

        public static Shader Find(string name) => loaded.TryGetValue(name, out Shader shader) && shader != null ? shader : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public bool enableInstancing;

        public bool HasProperty(string property) => shader.properties.Contains(property);

        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture texture) => values[property] = texture;

        public Texture GetTexture(string property) => values.TryGetValue(property, out object value) ? value as Texture : null;
    }

    public enum TextureFormat
    {
        RGB24 = 3
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Trilinear = 2
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapModeU, wrapModeV;
        public FilterMode filterMode;
        public int anisoLevel = 1;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mip chain arguments are ignored here; Unity creates the texture in
            // that format, with mipmaps if asked.
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a JPEG header; false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Unity's LoadImage also accepts PNG data and decodes the pixels into the texture,
            // which this stub does not keep.
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            {
                return false;
            }
            // JPEG segments follow the start marker, each with its length, until a frame header.
            for (int i = 2; i + 8 < data.Length && data[i] == 0xFF; i += 2 + BigEndian(data, i + 2, 2))
            {
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    tex.height = BigEndian(data, i + 5, 2);
                    tex.width = BigEndian(data, i + 7, 2);
                    return tex.width > 0 && tex.height > 0;
                }
            }
            return false;
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                value = value << 8 | data[offset + i];
            }
            return value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
