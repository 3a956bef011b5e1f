// Stand-in for Unity's serialization rules (Unity engine): which fields are serialized, Instantiate's deep copy, JSON read/write of assets.
#pragma warning disable SYSLIB0050 // Unity's rules are [Serializable] and [NonSerialized]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace UnityEngine.StandIn
{
    /// <summary>Unity's field rules: public or [SerializeField], not static/readonly/[NonSerialized], of a serializable type.</summary>
    internal static class UnitySerialization
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> s_engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(object), typeof(ValueType) };

        public static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                var chain = new List<Type>();
                for (var t = type; t != null && !s_engineBases.Contains(t); t = t.BaseType) chain.Add(t);
                chain.Reverse();
                foreach (var t in chain)
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsInitOnly || fi.IsLiteral || (fi.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                        if (!fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null) continue;
                        if (!IsSerializableType(fi.FieldType, 0)) continue;
                        list.Add(fi);
                    }
                return s_fields[type] = list.ToArray();
            }
        }

        public static bool IsSerializableType(Type t, int depth)
        {
            if (depth > 2) return false;
            // Here decimal counts as serializable, so Instantiate copies decimal fields and JSON
            // fills them. Unity's serializer skips decimal fields.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && !IsCollection(t.GetElementType()) && IsSerializableType(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return !IsCollection(t.GetGenericArguments()[0]) && IsSerializableType(t.GetGenericArguments()[0], depth + 1);
            if (t.IsGenericTypeDefinition || t.IsAbstract) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System");
        }
        static bool IsCollection(Type t) => t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        static object NewInstance(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, nonPublic: true)
                : RuntimeHelpers.GetUninitializedObject(t);

        // ---------------- deep copy (Instantiate) ----------------
        /// <summary>Copies every serialized field from src to dst; Unity object references go through map.</summary>
        public static void CopyFields(object src, object dst, Func<Object, Object> map)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, 0));
        }

        static object CopyValue(object v, Type declared, Func<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map(o);
                case string _: return v;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || t == typeof(decimal)) return v;
            if (t.IsArray)
            {
                var src = (Array)v;
                var et = t.GetElementType();
                var arr = Array.CreateInstance(et, src.Length);
                for (int i = 0; i < src.Length; i++) arr.SetValue(CopyValue(src.GetValue(i), et, map, depth + 1), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v) list.Add(CopyValue(item, et, map, depth + 1));
                return list;
            }
            if (depth > 10) return t.IsValueType ? v : null;
            var copy = NewInstance(t);
            foreach (var f in SerializedFields(t)) f.SetValue(copy, CopyValue(f.GetValue(v), f.FieldType, map, depth + 1));
            return copy;
        }

        // ---------------- JSON ----------------
        /// <summary>Fills target's serialized fields from a JSON object (keys = field names). assetPath names the file for messages.</summary>
        public static void Populate(object target, JObject json, string assetPath)
        {
            var fields = SerializedFields(target.GetType());
            foreach (var prop in json.Properties())
            {
                var f = fields.FirstOrDefault(x => x.Name == prop.Name);
                if (f == null) continue;
                try { f.SetValue(target, Read(prop.Value, f.FieldType, assetPath)); }
                catch (Exception e) { Debug.LogWarning($"{assetPath ?? "JSON"}: field '{prop.Name}' of {target.GetType().Name}: {e.Message}"); }
            }
        }

        static object Read(JToken tok, Type t, string assetPath)
        {
            if (tok == null || tok.Type == JTokenType.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (typeof(Object).IsAssignableFrom(t)) return ResolveReference(tok.Type == JTokenType.String ? (string)tok : tok.ToString(), t, assetPath);
            if (t.IsEnum)
            {
                if (tok.Type == JTokenType.Integer) return Enum.ToObject(t, (long)tok);
                return Enum.Parse(t, ((string)tok).Trim(), true);
            }
            if (t == typeof(string)) return (string)tok;
            if (t.IsPrimitive || t == typeof(decimal)) return tok.ToObject(t);
            if (t.IsArray)
            {
                var et = t.GetElementType();
                var items = tok as JArray ?? new JArray(tok);
                var arr = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(Read(items[i], et, assetPath), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in tok as JArray ?? new JArray(tok)) list.Add(Read(item, et, assetPath));
                return list;
            }
            if (t == typeof(Color) && tok.Type == JTokenType.String && ColorUtility.TryParseHtmlString((string)tok, out var c)) return c;
            if (tok is JObject obj)
            {
                var inst = NewInstance(t);
                Populate(inst, obj, assetPath);
                return inst;
            }
            return tok.ToObject(t);
        }

        /// <summary>An object field's JSON string: a registered prefab name or a Resources path.</summary>
        static object ResolveReference(string path, Type t, string assetPath)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
            {
                var prefab = Engine.FindPrefab(path);
                if (prefab == null) { Debug.LogWarning($"{assetPath}: no prefab named '{path}' is registered"); return null; }
                return t == typeof(GameObject) ? prefab : prefab.GetComponent(t);
            }
            var r = Resources.Load(path, t);
            if (r == null) Debug.LogWarning($"{assetPath}: Resources has no {t.Name} at '{path}'");
            return r;
        }

        public static string ToJson(object obj, bool pretty)
        {
            var jo = Write(obj, 0) as JObject ?? new JObject();
            return jo.ToString(pretty ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }
        static JToken Write(object v, int depth)
        {
            switch (v)
            {
                case null: return JValue.CreateNull();
                case Object o: return new JValue(o ? o.name : null);
                case string s: return new JValue(s);
                case Enum e: return new JValue(Convert.ToInt64(e));
            }
            var t = v.GetType();
            if (t.IsPrimitive || t == typeof(decimal)) return new JValue(v);
            if (v is IList list) return new JArray(list.Cast<object>().Select(x => Write(x, depth + 1)));
            var jo = new JObject();
            if (depth > 10) return jo;
            foreach (var f in SerializedFields(t)) jo[f.Name] = Write(f.GetValue(v), depth + 1);
            return jo;
        }
    }

    /// <summary>Instantiate: clones an object (a whole GameObject hierarchy for GameObjects and components).</summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldPositionStays, position, rotation, out _);
                case Component c:
                    CloneHierarchy(c._gameObject, parent, worldPositionStays, position, rotation, out var map);
                    return map[c];
                case ScriptableObject so:
                    var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), nonPublic: true);
                    UnitySerialization.CopyFields(so, copy, o => o);
                    copy.name = so.name + "(Clone)";
                    Engine.SendMessageTo(copy, "Awake");
                    Engine.SendMessageTo(copy, "OnEnable");
                    return copy;
                default:
                    var other = (Object)Activator.CreateInstance(original.GetType(), nonPublic: true);
                    UnitySerialization.CopyFields(original, other, o => o);
                    other.name = original.name + "(Clone)";
                    return other;
            }
        }

        static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            var m = new Dictionary<Object, Object>();
            map = m;
            // 1. structure, built inactive so that no life cycle runs before the fields are in place
            GameObject Build(GameObject s)
            {
                var g = new GameObject(s._name, s._transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                g._activeSelf = s._activeSelf;
                g.layer = s.layer; g.tag = s.tag; g.hideFlags = s.hideFlags;
                m[s] = g; m[s._transform] = g._transform;
                foreach (var c in s._components)
                    if (!(c is Transform) && !c._destroyed) m[c] = g.CreateComponent(c.GetType());
                foreach (var ch in s._transform._children)
                {
                    var gc = Build(ch._gameObject);
                    gc._transform._parent = g._transform;
                    g._transform._children.Add(gc._transform);
                }
                return g;
            }
            bool rootActive = src._activeSelf;
            var root = Build(src);
            root._activeSelf = false;
            // 2. fields, with references inside the hierarchy pointed at the clones
            Object Map(Object o) => o is not null && m.TryGetValue(o, out var r) ? r : o;
            foreach (var kv in m)
            {
                switch (kv.Key)
                {
                    case Transform st:
                        var dt = (Transform)kv.Value;
                        dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
                        dt.CopyEngineState(st, Map);
                        break;
                    case Component sc:
                        var dc = (Component)kv.Value;
                        if (sc is Behaviour sb) ((Behaviour)dc)._enabled = sb._enabled;
                        UnitySerialization.CopyFields(sc, dc, Map);
                        dc.CopyEngineState(sc, Map);
                        break;
                }
            }
            // 3. place, then activate (Awake/OnEnable for the whole clone)
            root._name = src._name + "(Clone)";
            if (parent != null) root._transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) root._transform.position = position.Value;
            if (rotation.HasValue) root._transform.rotation = rotation.Value;
            root.SetActive(rootActive);
            return root;
        }
    }

    /// <summary>Parses "#RRGGBB" / "#RRGGBBAA" colours.</summary>
    internal static class ColorUtility
    {
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = default;
            // This stub parses only "#RRGGBB" and "#RRGGBBAA". Unity's
            // ColorUtility.TryParseHtmlString also accepts "#RGB", "#RGBA" and colour names such
            // as "red", which give false here. A Color field holding such a string therefore falls
            // through to tok.ToObject(t) in Read.
            if (string.IsNullOrEmpty(s) || s[0] != '#' || (s.Length != 7 && s.Length != 9)) return false;
            if (!uint.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (s.Length == 7) v = (v << 8) | 0xFF;
            c = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }
}
