using Newtonsoft.Json;

namespace Utils
{
    public static class ObjectDumper
    {
        /// <summary>
        /// Readable dump of an object's public members, for logs.
        /// </summary>
        public static string WriteToString(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }
    }
}
