// Stand-in for the readers/writers Mirror's weaver generates (Mirror networking), written for this project's callers:
// resolves, once per type, how NetworkWriter.Write<T>/NetworkReader.Read<T> handle it, by reflection.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Resolves, at the first use of each type and by reflection, the writer and reader that
    /// NetworkWriter.Write&lt;T&gt; and NetworkReader.Read&lt;T&gt; call, and caches one per type,
    /// where Mirror's weaver generates them at compile time. Built-in types are matched first, then
    /// a project extension method, then enums, nullables, one-dimensional arrays, List&lt;T&gt;,
    /// and last the public fields. An unsupported Unity object type therefore fails with
    /// NotSupportedException when it is first written or read, not when the project is built.
    /// </summary>
    internal static class Serialization
    {
        internal static class Writer<T>
        {
            internal static void Write(NetworkWriter writer, T value) => WriterFor(typeof(T))(writer, value);
        }

        internal static class Reader<T>
        {
            internal static T Read(NetworkReader reader) => (T)ReaderFor(typeof(T))(reader);
        }

        private static readonly ConcurrentDictionary<Type, Action<NetworkWriter, object>> Writers = new();
        private static readonly ConcurrentDictionary<Type, Func<NetworkReader, object>> Readers = new();

        internal static Action<NetworkWriter, object> WriterFor(Type type)
        {
            if (Writers.TryGetValue(type, out var w)) return w;
            // Placeholder first, so that a type which contains itself resolves to the finished writer at call time.
            Writers[type] = (wr, v) => Writers[type](wr, v);
            try { w = BuildWriter(type); }
            catch { Writers.TryRemove(type, out _); throw; }
            Writers[type] = w;
            return w;
        }

        internal static Func<NetworkReader, object> ReaderFor(Type type)
        {
            if (Readers.TryGetValue(type, out var r)) return r;
            Readers[type] = rd => Readers[type](rd);
            try { r = BuildReader(type); }
            catch { Readers.TryRemove(type, out _); throw; }
            Readers[type] = r;
            return r;
        }

        private static Action<NetworkWriter, object> BuildWriter(Type type)
        {
            if (type == typeof(byte)) return (w, v) => w.WriteByte((byte)v);
            if (type == typeof(sbyte)) return (w, v) => w.WriteSByte((sbyte)v);
            if (type == typeof(bool)) return (w, v) => w.WriteBool((bool)v);
            if (type == typeof(char)) return (w, v) => w.WriteChar((char)v);
            if (type == typeof(short)) return (w, v) => w.WriteShort((short)v);
            if (type == typeof(ushort)) return (w, v) => w.WriteUShort((ushort)v);
            if (type == typeof(int)) return (w, v) => w.WriteInt((int)v);
            if (type == typeof(uint)) return (w, v) => w.WriteUInt((uint)v);
            if (type == typeof(long)) return (w, v) => w.WriteLong((long)v);
            if (type == typeof(ulong)) return (w, v) => w.WriteULong((ulong)v);
            if (type == typeof(float)) return (w, v) => w.WriteFloat((float)v);
            if (type == typeof(double)) return (w, v) => w.WriteDouble((double)v);
            if (type == typeof(string)) return (w, v) => w.WriteString((string)v);
            if (type == typeof(byte[])) return (w, v) => w.WriteBytesAndSize((byte[])v);
            if (type == typeof(Vector2)) return (w, v) => w.WriteVector2((Vector2)v);
            if (type == typeof(Vector3)) return (w, v) => w.WriteVector3((Vector3)v);
            if (type == typeof(Vector2Int)) return (w, v) => w.WriteVector2Int((Vector2Int)v);
            if (type == typeof(Vector3Int)) return (w, v) => w.WriteVector3Int((Vector3Int)v);
            if (type == typeof(Quaternion)) return (w, v) => w.WriteQuaternion((Quaternion)v);
            if (type == typeof(Color)) return (w, v) => w.WriteColor((Color)v);
            if (type == typeof(NetworkIdentity)) return (w, v) => w.WriteNetworkIdentity((NetworkIdentity)v);
            if (type == typeof(GameObject))
                return (w, v) => w.WriteNetworkIdentity(v is GameObject go && go != null ? go.GetComponent<NetworkIdentity>() : null);
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
                return (w, v) =>
                {
                    var nb = v as NetworkBehaviour;
                    if (nb == null) { w.WriteUInt(0); return; }
                    w.WriteUInt(nb.netId);
                    w.WriteByte((byte)nb.ComponentIndex);
                };

            var custom = FindCustom(type, reader: false);
            if (custom != null) return (w, v) => custom.Invoke(null, new[] { w, v });

            if (type.IsEnum)
            {
                var under = WriterFor(Enum.GetUnderlyingType(type));
                var underType = Enum.GetUnderlyingType(type);
                return (w, v) => under(w, Convert.ChangeType(v, underType));
            }
            var nullableOf = Nullable.GetUnderlyingType(type);
            if (nullableOf != null)
            {
                var inner = WriterFor(nullableOf);
                return (w, v) => { w.WriteBool(v != null); if (v != null) inner(w, v); };
            }
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                var inner = WriterFor(type.GetElementType());
                return (w, v) =>
                {
                    var arr = (Array)v;
                    if (arr == null) { w.WriteInt(-1); return; }
                    w.WriteInt(arr.Length);
                    foreach (var item in arr) inner(w, item);
                };
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var inner = WriterFor(type.GetGenericArguments()[0]);
                return (w, v) =>
                {
                    var list = (IList)v;
                    if (list == null) { w.WriteInt(-1); return; }
                    w.WriteInt(list.Count);
                    foreach (var item in list) inner(w, item);
                };
            }
            // This throws when the writer is first built, on the first write of this type or of a
            // type that contains it, so the error appears at run time rather than as a weaver
            // error.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                throw new NotSupportedException($"Mirror: cannot serialize {type.FullName}: only spawned objects (NetworkIdentity, GameObject, NetworkBehaviour) travel by reference.");

            var fields = SerializedFields(type);
            var fieldWriters = fields.Select(f => WriterFor(f.FieldType)).ToArray();
            bool isClass = !type.IsValueType;
            return (w, v) =>
            {
                if (isClass)
                {
                    w.WriteBool(v != null);
                    if (v == null) return;
                }
                for (int i = 0; i < fields.Length; i++) fieldWriters[i](w, fields[i].GetValue(v));
            };
        }

        private static Func<NetworkReader, object> BuildReader(Type type)
        {
            if (type == typeof(byte)) return r => r.ReadByte();
            if (type == typeof(sbyte)) return r => r.ReadSByte();
            if (type == typeof(bool)) return r => r.ReadBool();
            if (type == typeof(char)) return r => r.ReadChar();
            if (type == typeof(short)) return r => r.ReadShort();
            if (type == typeof(ushort)) return r => r.ReadUShort();
            if (type == typeof(int)) return r => r.ReadInt();
            if (type == typeof(uint)) return r => r.ReadUInt();
            if (type == typeof(long)) return r => r.ReadLong();
            if (type == typeof(ulong)) return r => r.ReadULong();
            if (type == typeof(float)) return r => r.ReadFloat();
            if (type == typeof(double)) return r => r.ReadDouble();
            if (type == typeof(string)) return r => r.ReadString();
            if (type == typeof(byte[])) return r => r.ReadBytesAndSize();
            if (type == typeof(Vector2)) return r => r.ReadVector2();
            if (type == typeof(Vector3)) return r => r.ReadVector3();
            if (type == typeof(Vector2Int)) return r => r.ReadVector2Int();
            if (type == typeof(Vector3Int)) return r => r.ReadVector3Int();
            if (type == typeof(Quaternion)) return r => r.ReadQuaternion();
            if (type == typeof(Color)) return r => r.ReadColor();
            if (type == typeof(NetworkIdentity)) return r => r.ReadNetworkIdentity();
            if (type == typeof(GameObject)) return r => { var id = r.ReadNetworkIdentity(); return id != null ? id.gameObject : null; };
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
                return r =>
                {
                    var id = r.ReadNetworkIdentity();
                    if (id == null) return null;
                    int index = r.ReadByte();
                    var behaviours = id.NetworkBehaviours;
                    return index < behaviours.Length && type.IsInstanceOfType(behaviours[index]) ? behaviours[index] : null;
                };

            var custom = FindCustom(type, reader: true);
            if (custom != null) return r => custom.Invoke(null, new object[] { r });

            if (type.IsEnum)
            {
                var under = ReaderFor(Enum.GetUnderlyingType(type));
                return r => Enum.ToObject(type, under(r));
            }
            var nullableOf = Nullable.GetUnderlyingType(type);
            if (nullableOf != null)
            {
                var inner = ReaderFor(nullableOf);
                return r => r.ReadBool() ? inner(r) : null;
            }
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                var elementType = type.GetElementType();
                var inner = ReaderFor(elementType);
                return r =>
                {
                    int count = r.ReadInt();
                    if (count < 0) return null;
                    CheckCount(r, count);
                    var arr = Array.CreateInstance(elementType, count);
                    for (int i = 0; i < count; i++) arr.SetValue(inner(r), i);
                    return arr;
                };
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var inner = ReaderFor(type.GetGenericArguments()[0]);
                return r =>
                {
                    int count = r.ReadInt();
                    if (count < 0) return null;
                    CheckCount(r, count);
                    var list = (IList)Activator.CreateInstance(type, count);
                    for (int i = 0; i < count; i++) list.Add(inner(r));
                    return list;
                };
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                throw new NotSupportedException($"Mirror: cannot deserialize {type.FullName}: only spawned objects (NetworkIdentity, GameObject, NetworkBehaviour) travel by reference.");

            var fields = SerializedFields(type);
            var fieldReaders = fields.Select(f => ReaderFor(f.FieldType)).ToArray();
            bool isClass = !type.IsValueType;
            var ctor = isClass ? type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) : null;
            return r =>
            {
                if (isClass && !r.ReadBool()) return null;
                object value = isClass
                    ? (ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type))
                    : Activator.CreateInstance(type);
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(value, fieldReaders[i](r));
                return value;
            };
        }

        private static void CheckCount(NetworkReader reader, int count)
        {
            // Every element takes at least one byte except empty structs; a count beyond the data is corrupt input.
            if (count > reader.Remaining && count > 0)
                throw new System.IO.EndOfStreamException($"NetworkReader: collection of {count} items but only {reader.Remaining} bytes left.");
        }

        /// <summary>Public instance fields, base class first, in declaration order (what the weaver serializes).</summary>
        private static FieldInfo[] SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            var result = new List<FieldInfo>();
            foreach (var t in chain)
                result.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                                 .OrderBy(f => f.MetadataToken));
            return result.ToArray();
        }

        /// <summary>A project extension method <c>static void X(this NetworkWriter, T)</c> or <c>static T X(this NetworkReader)</c>.</summary>
        private static MethodInfo FindCustom(Type type, bool reader)
        {
            // Unlike the weaver, which sees referenced assemblies at build time, this searches
            // only the assemblies loaded when the type is first resolved. It skips this assembly
            // and the System, Microsoft, mscorlib, netstandard and xunit ones. WriterFor and
            // ReaderFor cache the result, so an extension in an assembly loaded later is never
            // found for that type.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || asm == typeof(Serialization).Assembly) continue;
                string name = asm.GetName().Name ?? "";
                if (name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)
                    || name == "mscorlib" || name == "netstandard" || name.StartsWith("xunit", StringComparison.Ordinal)) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (!(t.IsAbstract && t.IsSealed) || !t.IsDefined(typeof(ExtensionAttribute), false)) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public))
                    {
                        if (!m.IsDefined(typeof(ExtensionAttribute), false) || m.IsGenericMethodDefinition) continue;
                        var ps = m.GetParameters();
                        if (!reader && ps.Length == 2 && ps[0].ParameterType == typeof(NetworkWriter) && ps[1].ParameterType == type && m.ReturnType == typeof(void))
                            return m;
                        if (reader && ps.Length == 1 && ps[0].ParameterType == typeof(NetworkReader) && m.ReturnType == type)
                            return m;
                    }
                }
            }
            return null;
        }
    }
}
