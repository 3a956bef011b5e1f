// Stand-in for UnityEngine.Resources, TextAsset (Unity engine): assets read from the Resources folder beside the build, written for this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>A text file from Resources; name is the file name less its last extension.</summary>
    public class TextAsset : Object
    {
        readonly string _text;
        public TextAsset(string text) { _text = text ?? ""; }
        public string text => _text;
        public override string ToString() => _text;
    }

    /// <summary>
    /// Assets under Engine.ResourcesRoot: "&lt;path&gt;.json" is a ScriptableObject of the requested type, other text files are TextAssets,
    /// GameObjects/components are prefabs the host registered, Sprites/AudioClips are named placeholders (this engine draws and plays nothing).
    /// Loaded assets are cached: the same path gives the same object.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_cache = new Dictionary<(string, Type), Object>();
        /// <summary>Cache bucket: every ScriptableObject type shares one, so a path is one asset whatever type it is asked as.</summary>
        static Type Kind(Type t) => typeof(ScriptableObject).IsAssignableFrom(t) ? typeof(ScriptableObject) : t;

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var prefab = Engine.FindPrefab(path);
                if (prefab == null) return null;
                return type == typeof(GameObject) ? prefab : prefab.GetComponent(type);
            }
            var kind = Kind(type);
            if (s_cache.TryGetValue((path, kind), out var cached) && cached) return type.IsInstanceOfType(cached) ? cached : null;
            var asset = LoadUncached(path, type);
            if (asset != null && !(asset is ScriptableObject)) s_cache[(path, kind)] = asset;
            return asset;
        }

        static Object LoadUncached(string path, Type type)
        {
            string name = Path.GetFileName(path);
            string full = Path.Combine(Engine.ResourcesRoot, path);
            if (type == typeof(Sprite)) return Sprite.Placeholder(name, File.Exists(full + ".png") ? full + ".png" : null);
            if (type == typeof(AudioClip)) return new AudioClip { name = name };
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                var file = FindFile(full, type == typeof(Object) ? ".json" : null);
                if (file == null)
                {
                    if (type == typeof(Object)) { var p = Engine.FindPrefab(path); if (p != null) return p; }
                    return null;
                }
                if (type == typeof(TextAsset) || !file.EndsWith(".json")) return new TextAsset(File.ReadAllText(file)) { name = name };
                return null; // a JSON asset needs its type
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var json = full + ".json";
                return File.Exists(json) ? ReadScriptableObject(json, type, name, path) : null;
            }
            return null;
        }

        static string FindFile(string fullWithoutExt, string preferExt)
        {
            var dir = Path.GetDirectoryName(fullWithoutExt);
            if (dir == null || !Directory.Exists(dir)) return null;
            var stem = Path.GetFileName(fullWithoutExt);
            var matches = Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem).OrderBy(f => f, StringComparer.Ordinal).ToList();
            return matches.FirstOrDefault(f => preferExt != null && f.EndsWith(preferExt)) ?? matches.FirstOrDefault();
        }

        static ScriptableObject ReadScriptableObject(string file, Type type, string name, string path)
        {
            if (type.IsAbstract) { Debug.LogError($"Resources: cannot load '{file}' as abstract type {type.Name}"); return null; }
            JObject json;
            try { json = JObject.Parse(File.ReadAllText(file)); }
            catch (Exception e) { Debug.LogError($"Resources: '{file}' is not valid JSON: {e.Message}"); return null; }
            var so = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
            so.name = name;
            s_cache[(path, typeof(ScriptableObject))] = so;   // before its fields: assets may refer to each other
            UnitySerialization.Populate(so, json, file);
            Engine.SendMessageTo(so, "Awake");
            Engine.SendMessageTo(so, "OnEnable");
            return so;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        /// <summary>Every asset of the type in the folder and its subfolders, in path order.</summary>
        public static Object[] LoadAll(string path, Type type)
        {
            path = (path ?? "").Replace('\\', '/').Trim('/');
            var dir = Path.Combine(Engine.ResourcesRoot, path);
            var result = new List<Object>();
            if (!Directory.Exists(dir)) return result.ToArray();
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var rel = Path.GetRelativePath(Engine.ResourcesRoot, file).Replace('\\', '/');
                var ext = Path.GetExtension(rel);
                var assetPath = rel.Substring(0, rel.Length - ext.Length);
                Object asset = null;
                if (type == typeof(TextAsset)) asset = LoadTextFile(file, assetPath);
                else if (typeof(ScriptableObject).IsAssignableFrom(type) && ext == ".json") asset = Load(assetPath, type);
                else if ((type == typeof(Sprite) && ext == ".png") || (type == typeof(AudioClip) && (ext == ".wav" || ext == ".ogg" || ext == ".mp3"))) asset = Load(assetPath, type);
                if (asset != null) result.Add(asset);
            }
            return result.ToArray();
        }

        static Object LoadTextFile(string file, string assetPath)
        {
            var key = (assetPath, typeof(TextAsset));
            if (s_cache.TryGetValue(key, out var c) && c) return c;
            var ta = new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) };
            s_cache[key] = ta;
            return ta;
        }
    }
}
