/*
 * Extends System.Text.Json options so Unity vectors, quaternions and colors round-trip as flat
 * arrays of numbers, while any IL2CPP-backed type fails with a readable error. AddGameConverters
 * adds to the caller's options and returns that same instance, so it has to run before those
 * options first serialize anything, since System.Text.Json locks options after first use. Each
 * value converter reads through ReadFloats and writes through WriteFloats. The 'where' text is
 * held by the refusal factory and ends up in every error it raises.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime.InteropTypes;

namespace SodApi;

// Converters for the game structs mods pass around, and the refusal for game objects, which have no stable meaning
// outside one scene.
internal static class KitJson
{
    internal static System.Text.Json.JsonSerializerOptions AddGameConverters(System.Text.Json.JsonSerializerOptions o, string where)
    {
        o.Converters.Add(new Vector2Converter());
        o.Converters.Add(new Vector3Converter());
        o.Converters.Add(new QuaternionConverter());
        o.Converters.Add(new ColorConverter());
        // The Unity structs above do not derive from Il2CppObjectBase, so this factory never
        // competes with those converters.
        o.Converters.Add(new GameObjectRefusal(where));
        return o;
    }

    // A vector is an array of numbers. Short arrays stay 0 and long ones are cut, so an author's widening it later
    // does not strand the world that is already saved.
    private static float[] ReadFloats(ref Utf8JsonReader reader, int n)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("expected an array of numbers");
        var v = new float[n];
        int i = 0;
        // Stops on EndArray, which leaves the reader where a converter's Read must end. For
        // example, [1,2,3] read as a Vector2 gives (1,2), and [5] gives (5,0).
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            // Strings, nulls and other non-number tokens store 0 but still use up their slot.
            if (i < n) v[i] = reader.TokenType == JsonTokenType.Number ? reader.GetSingle() : 0f;
            i++;
        }
        return v;
    }

    private static void WriteFloats(Utf8JsonWriter w, params float[] v)
    {
        w.WriteStartArray();
        // JSON has no literal for NaN or infinity and the writer rejects them, so (NaN, 1) is
        // written as [0,1].
        foreach (var f in v) { if (float.IsNaN(f) || float.IsInfinity(f)) w.WriteNumberValue(0f); else w.WriteNumberValue(f); }
        w.WriteEndArray();
    }

    private sealed class Vector2Converter : JsonConverter<UnityEngine.Vector2>
    {
        public override UnityEngine.Vector2 Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) { var v = ReadFloats(ref r, 2); return new UnityEngine.Vector2(v[0], v[1]); }
        public override void Write(Utf8JsonWriter w, UnityEngine.Vector2 v, JsonSerializerOptions o) => WriteFloats(w, v.x, v.y);
    }

    private sealed class Vector3Converter : JsonConverter<UnityEngine.Vector3>
    {
        public override UnityEngine.Vector3 Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) { var v = ReadFloats(ref r, 3); return new UnityEngine.Vector3(v[0], v[1], v[2]); }
        public override void Write(Utf8JsonWriter w, UnityEngine.Vector3 v, JsonSerializerOptions o) => WriteFloats(w, v.x, v.y, v.z);
    }

    private sealed class QuaternionConverter : JsonConverter<UnityEngine.Quaternion>
    {
        public override UnityEngine.Quaternion Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) { var v = ReadFloats(ref r, 4); return new UnityEngine.Quaternion(v[0], v[1], v[2], v[3]); }
        /// <summary>
        /// Component order x,y,z,w matches the constructor that Read calls, so a written value
        /// reads back unchanged.
        /// </summary>
        public override void Write(Utf8JsonWriter w, UnityEngine.Quaternion v, JsonSerializerOptions o) => WriteFloats(w, v.x, v.y, v.z, v.w);
    }

    private sealed class ColorConverter : JsonConverter<UnityEngine.Color>
    {
        public override UnityEngine.Color Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) { var v = ReadFloats(ref r, 4); return new UnityEngine.Color(v[0], v[1], v[2], v[3]); }
        public override void Write(Utf8JsonWriter w, UnityEngine.Color v, JsonSerializerOptions o) => WriteFloats(w, v.r, v.g, v.b, v.a);
    }

    // Any IL2CPP object type gets a converter that throws, naming the type and where it was being stored.
    private sealed class GameObjectRefusal : JsonConverterFactory
    {
        private readonly string _where;
        public GameObjectRefusal(string where) => _where = where;
        /// <summary>
        /// Matches subclasses too, so every wrapped game type is refused, not only the base.
        /// </summary>
        public override bool CanConvert(Type t) => typeof(Il2CppObjectBase).IsAssignableFrom(t);
        /// <summary>
        /// T is known only at runtime, so the closed Refuse&lt;T&gt; is built by reflection, and
        /// the constructor receives _where.
        /// </summary>
        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o)
            => (JsonConverter)Activator.CreateInstance(typeof(Refuse<>).MakeGenericType(t), _where)!;

        private sealed class Refuse<T> : JsonConverter<T>
        {
            private readonly string _why;
            /// <summary>
            /// The message is built once per converter instance, and reads and writes both throw
            /// it.
            /// </summary>
            public Refuse(string where) => _why = $"game object {typeof(T).Name} cannot be stored {where}; use an id or a SOD API ref (CitizenRef, RoomRef, InteractableRef, PlayerRef) instead";
            public override T? Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => throw new NotSupportedException(_why);
            public override void Write(Utf8JsonWriter w, T v, JsonSerializerOptions o) => throw new NotSupportedException(_why);
        }
    }
}
