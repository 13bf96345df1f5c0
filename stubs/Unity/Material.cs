// Stand-in for UnityEngine's Material and Shader (Unity engine, not available here), written for this project:
// a material keeps the property values set on it; a shader names the properties it has.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader: a name and the property names it declares.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal readonly HashSet<int> properties = new HashSet<int>();

        /// <summary>The shader of that name, made once with the usual colour and texture properties
        /// (and the blend, cull and depth switches of the plain coloured ones).</summary>
        public static Shader Find(string name)
        {
            // In this stub any name gives a shader, made on first request with a fixed property
            // set; Unity returns null for a shader it cannot find.
            if (!found.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader { name = name };
                foreach (string p in new[] { "_Color", "_MainTex" })
                {
                    shader.properties.Add(PropertyToID(p));
                }
                if (name.StartsWith("Hidden/") || name.StartsWith("Sprites/"))
                {
                    foreach (string p in new[] { "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest" })
                    {
                        shader.properties.Add(PropertyToID(p));
                    }
                }
                else
                {
                    shader.properties.Add(PropertyToID("_EmissionColor"));
                }
                found[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count + 1;
                ids[name] = id;
            }
            return id;
        }
    }

    /// <summary>A material: a shader plus property values and keywords.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// Here a property also counts once a value has been set on it, even if the shader lacks
        /// it; in Unity only the shader's own properties count.
        /// </summary>
        public bool HasProperty(int nameID) => values.ContainsKey(nameID) || (shader && shader.properties.Contains(nameID));

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;

        public void SetColor(int nameID, Color value) => values[nameID] = value;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object v) && v is Color c ? c : Color.white;

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;

        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }
}
