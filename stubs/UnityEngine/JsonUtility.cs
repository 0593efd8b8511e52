// Stand-in for the Unity engine (UnityEngine.dll): JsonUtility, handing the JSON work on to Newtonsoft.Json
// with the engine's field rules: public fields and [SerializeField] fields of serializable types, never properties.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldRules(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? string.Empty : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_Settings);

        /// <summary>Fields the text does not name keep their initial values; text that is not JSON throws ArgumentException.</summary>
        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, s_Settings);
            }
            catch (JsonException error)
            {
                throw new ArgumentException("JSON parse error: " + error.Message, nameof(json), error);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            try
            {
                JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings);
            }
            catch (JsonException error)
            {
                throw new ArgumentException("JSON parse error: " + error.Message, nameof(json), error);
            }
        }

        sealed class FieldRules : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                List<JsonProperty> properties = new List<JsonProperty>();
                // Base class fields come first.
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    int at = 0;
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || !(field.IsPublic || field.IsDefined(typeof(SerializeField))) || !Serializable(field.FieldType))
                        {
                            continue;
                        }
                        JsonProperty property = CreateProperty(field, memberSerialization);
                        property.Readable = true;
                        property.Writable = true;
                        properties.Insert(at++, property);
                    }
                }
                return properties;
            }

            static bool Serializable(Type type)
            {
                if (type.IsPrimitive || type.IsEnum || type == typeof(string))
                {
                    return true;
                }
                if (type.IsArray)
                {
                    return type.GetArrayRank() == 1 && !type.GetElementType().IsArray && Serializable(type.GetElementType());
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    return Serializable(type.GetGenericArguments()[0]);
                }
                // Any [Serializable] class passes here, such as Dictionary, which Unity's
                // serializer skips.
                return !typeof(Object).IsAssignableFrom(type) && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false);
            }
        }
    }
}
