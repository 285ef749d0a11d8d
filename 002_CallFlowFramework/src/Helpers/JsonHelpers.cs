using Newtonsoft.Json;

namespace CallFlowFramework.Helpers
{
    public static class JsonHelpers
    {
        /// <summary>
        /// Method for string serialization of any objects
        /// </summary>
        /// <param name="oValue"></param>
        /// <returns></returns>
        public static string SaveToJson(object oValue)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Auto writes a $type entry only where the runtime type differs from the declared one,
            // such as object-typed properties; LoadFromJson must use the same setting to restore
            // those types.
            settings.TypeNameHandling = TypeNameHandling.Auto;
            return JsonConvert.SerializeObject(oValue, Newtonsoft.Json.Formatting.Indented, settings);
        }
        /// <summary>
        /// Method for deserialization
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="str_json"></param>
        /// <returns></returns>
        public static T LoadFromJson<T>(string str_json)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.TypeNameHandling = TypeNameHandling.Auto;
            return JsonConvert.DeserializeObject<T>(str_json, settings);

        }
    }
}
