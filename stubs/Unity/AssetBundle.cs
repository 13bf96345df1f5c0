// Stand-in for UnityEngine's AssetBundle (Unity engine, not available here), written for this project. It opens the
// project's placeholder bundle format: UTF-8 text whose first line is MPL-PLACEHOLDER-BUNDLE, then one asset name a
// line (blank lines and lines starting with # are skipped). A listed name loads as a blank object of the asked type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>A set of named assets read from a stream.</summary>
    public sealed class AssetBundle : Object
    {
        private const string Magic = "MPL-PLACEHOLDER-BUNDLE";
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        /// <summary>Opens a placeholder bundle; null when the stream holds anything else.</summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            string[] lines;
            try
            {
                using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true, 1024, true);
                lines = reader.ReadToEnd().Replace("\r", "").Split('\n');
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
            if (lines.Length == 0 || lines[0].Trim() != Magic)
            {
                return null;
            }
            var bundle = new AssetBundle { name = "bundle" };
            bundle.names.AddRange(lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")));
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        /// <summary>The blank object of the type for a listed name (the same one on each load), or null.</summary>
        public Object LoadAsset(string name, Type type)
        {
            string listed = Find(name);
            if (listed == null)
            {
                return null;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                var go = (GameObject)LoadAsset(name, typeof(GameObject));
                return go.GetComponent(type) ?? go.AddComponent(type);
            }
            if (loaded.TryGetValue((listed, type), out Object found) && found)
            {
                return found;
            }
            Object made = Blank(type, Path.GetFileNameWithoutExtension(listed));
            loaded[(listed, type)] = made;
            return made;
        }

        private string Find(string name) => names.FirstOrDefault(n => Key(n) == Key(name));

        private static string Key(string name) => Path.GetFileNameWithoutExtension(name.Replace('\\', '/')).ToLowerInvariant();

        private static Object Blank(Type type, string name)
        {
            Object o;
            if (type == typeof(GameObject) || type == typeof(Object))
            {
                o = new GameObject(name) { isAsset = true };
            }
            else if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                o = new Texture2D(4, 4);
            }
            else if (type == typeof(Sprite))
            {
                o = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(Material))
            {
                o = new Material(Shader.Find("Standard"));
            }
            else if (type == typeof(Shader))
            {
                o = Shader.Find(name);
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                o = ScriptableObject.CreateInstance(type);
            }
            else
            {
                o = (Object)Activator.CreateInstance(type, true);
            }
            o.name = name;
            return o;
        }
    }
}
