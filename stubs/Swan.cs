// Stand-in for Swan's JSON formatter (Unosquare.Swan.Lite), which no registry serves here: the
// property-name attribute and the serialiser, handed on to Newtonsoft.Json.
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Swan.Formatters
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class JsonPropertyAttribute : Attribute
    {
        public JsonPropertyAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    public static class Json
    {
        private static readonly JsonSerializerSettings m_settings = new JsonSerializerSettings
        {
            ContractResolver = new JsonPropertyContractResolver(),
        };

        /// <summary>
        /// Hands off to Newtonsoft.Json with the attribute-aware resolver, so names follow
        /// JsonPropertyAttribute but everything else follows Newtonsoft's rules, not Swan's own
        /// serialiser.
        /// </summary>
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, m_settings);
        }

        internal static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, m_settings);
        }

        /// <summary>
        /// Names each property as its JsonPropertyAttribute says.
        /// </summary>
        private class JsonPropertyContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, Newtonsoft.Json.MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                var attribute = member.GetCustomAttribute<JsonPropertyAttribute>();
                if (attribute != null)
                {
                    property.PropertyName = attribute.PropertyName;
                }
                return property;
            }
        }
    }
}
