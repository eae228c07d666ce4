// Stand-in for part of the Unity engine (not the engine): JsonUtility with Unity's field rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Serialises public fields and [SerializeField] non-public ones (never properties, statics, readonly or
    /// [NonSerialized]); a field's type must be a primitive, string, enum (as its number), an engine struct,
    /// a [Serializable] class or struct, or an array or List of those. Anything else is skipped.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            using var doc = Parse(json);
            // Any type is created here, MonoBehaviour and ScriptableObject included, whereas
            // Unity's FromJson throws an ArgumentException for those and leaves them to
            // FromJsonOverwrite.
            object target = New(type);
            Populate(target, doc.RootElement, 0);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            using var doc = Parse(json);
            Populate(objectToOverwrite, doc.RootElement, 0);
        }

        static JsonDocument Parse(string json)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return doc;
        }

        static object New(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // ---- which fields ----

        static bool IsEngineStruct(Type t) => t.IsValueType && t.Assembly == typeof(JsonUtility).Assembly && !t.IsEnum;

        /// <summary>
        /// Excluding UnityEngine.Object types makes fields that hold object references skipped in
        /// this stub, while Unity writes them as an object holding an instanceID.
        /// </summary>
        static bool IsCustom(Type t) =>
            (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsAbstract && !t.IsInterface && !t.IsPrimitive
            && t.Assembly != typeof(object).Assembly && !typeof(Object).IsAssignableFrom(t);

        static bool IsLeaf(Type t) => t.IsPrimitive || t == typeof(string) || t.IsEnum;

        static Type ElementOf(Type t) =>
            t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool IsValue(Type t) => IsLeaf(t) || IsEngineStruct(t) || IsCustom(t);

        static bool Supported(Type t)
        {
            if (IsValue(t)) return true;
            Type e = ElementOf(t);
            return e != null && IsValue(e);
        }

        static readonly Dictionary<Type, List<MemberInfo>> members = new Dictionary<Type, List<MemberInfo>>();

        /// <summary>The serialised members of a type, base class first; engine structs without fields use their properties.</summary>
        static List<MemberInfo> Members(Type type)
        {
            lock (members)
            {
                if (members.TryGetValue(type, out var list)) return list;
                list = new List<MemberInfo>();
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                foreach (Type t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && !f.IsNotSerialized
                            && !f.IsDefined(typeof(CompilerGeneratedAttribute), false) && Supported(f.FieldType))
                            list.Add(f);
                if (list.Count == 0 && IsEngineStruct(type))
                    foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                        if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && Supported(p.PropertyType)) list.Add(p);
                members[type] = list;
                return list;
            }
        }

        static Type TypeOf(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
        static object Get(MemberInfo m, object o) => m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        static void Set(MemberInfo m, object o, object v) { if (m is FieldInfo f) f.SetValue(o, v); else ((PropertyInfo)m).SetValue(o, v); }

        // ---- writing ----

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            if (obj is ISerializationCallbackReceiver receiver) receiver.OnBeforeSerialize();
            var list = Members(obj.GetType());
            sb.Append('{');
            bool first = true;
            foreach (var m in list)
            {
                Type t = TypeOf(m);
                if (depth >= MaxDepth && !IsLeaf(t)) continue;
                if (!first) sb.Append(',');
                first = false;
                Indent(sb, pretty, depth + 1);
                WriteString(sb, m.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, Get(m, obj), t, pretty, depth + 1);
            }
            if (!first) Indent(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            Type e = ElementOf(t);
            if (e != null)
            {
                sb.Append('[');
                bool first = true;
                if (v != null)
                    foreach (object item in (IEnumerable)v)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Indent(sb, pretty, depth + 1);
                        WriteValue(sb, item, e, pretty, depth + 1);
                    }
                if (!first) Indent(sb, pretty, depth);
                sb.Append(']');
            }
            else if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t == typeof(float)) WriteReal(sb, (float)v, ((float)v).ToString("R", Inv));
            else if (t == typeof(double)) WriteReal(sb, (double)v, ((double)v).ToString("R", Inv));
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v, Inv).ToString(Inv));
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, Inv));
            // A null nested object is written as a default one, since the format has no null objects.
            else WriteObject(sb, v ?? New(t), pretty, depth);
        }

        // JSON has no infinities or NaN: those are written as strings, which reading accepts back.
        static void WriteReal(StringBuilder sb, double v, string text)
        {
            if (double.IsFinite(v)) sb.Append(text);
            else WriteString(sb, text);
        }

        static void Indent(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty) sb.Append('\n').Append(' ', depth * 4);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----

        /// <summary>Sets the members that the JSON object names; others keep their values. Unknown keys are ignored.</summary>
        static void Populate(object target, JsonElement json, int depth)
        {
            foreach (var m in Members(target.GetType()))
            {
                if (!json.TryGetProperty(m.Name, out var value)) continue;
                Type t = TypeOf(m);
                if (depth >= MaxDepth && !IsLeaf(t)) continue;
                if (Read(value, t, Get(m, target), depth + 1, out object result)) Set(m, target, result);
            }
            if (target is ISerializationCallbackReceiver receiver) receiver.OnAfterDeserialize();
        }

        /// <summary>The value of type t that the JSON holds; false (leave the member alone) when it holds another kind.</summary>
        static bool Read(JsonElement json, Type t, object existing, int depth, out object result)
        {
            result = null;
            Type e = ElementOf(t);
            if (e != null)
            {
                if (json.ValueKind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (var item in json.EnumerateArray())
                    items.Add(Read(item, e, null, depth + 1, out object r) ? r : (e.IsValueType ? Activator.CreateInstance(e) : IsLeaf(e) ? null : New(e)));
                if (t.IsArray)
                {
                    var array = Array.CreateInstance(e, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    result = array;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (object item in items) list.Add(item);
                    result = list;
                }
                return true;
            }
            if (t == typeof(string))
            {
                if (json.ValueKind != JsonValueKind.String) return false;
                result = json.GetString();
                return true;
            }
            if (t == typeof(bool))
            {
                if (json.ValueKind != JsonValueKind.True && json.ValueKind != JsonValueKind.False) return false;
                result = json.GetBoolean();
                return true;
            }
            if (t == typeof(float) || t == typeof(double))
            {
                double d;
                if (json.ValueKind == JsonValueKind.Number) d = json.GetDouble();
                else if (json.ValueKind != JsonValueKind.String || !double.TryParse(json.GetString(), NumberStyles.Float, Inv, out d)) return false;
                result = t == typeof(float) ? (object)(float)d : d;
                return true;
            }
            if (t.IsPrimitive || t.IsEnum)
            {
                if (json.ValueKind != JsonValueKind.Number) return false;
                object n = json.TryGetInt64(out long l) ? l : json.TryGetUInt64(out ulong u) ? u : (object)(long)json.GetDouble();
                try
                {
                    result = t.IsEnum ? Enum.ToObject(t, n) : Convert.ChangeType(n, t, Inv);
                }
                catch (OverflowException) { return false; }
                return true;
            }
            if (json.ValueKind != JsonValueKind.Object) return false;
            object obj = existing ?? New(t);
            Populate(obj, json, depth);
            result = obj;
            return true;
        }
    }
}
