// Stand-in for UnityEngine.JsonUtility: FromJson fills the public fields of a new T, nested serializable
// classes and arrays included, from a JSON object; members the text doesn't name keep their initial values.
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, Fields);
        }
    }
}
