using Chimera.Core.Serialization;
using Newtonsoft.Json;

namespace Chimera.Unity
{
    /// <summary>
    /// The SDK's JSON serializer, on Newtonsoft.Json. ChimeraLoader finds it by name at start-up
    /// </summary>
    public class KoUnityJsonSerializer : IJsonSerializer
    {
        public string Serialize(object obj, bool pretty)
        {
            return JsonConvert.SerializeObject(obj, pretty ? Formatting.Indented : Formatting.None);
        }

        public T Deserialize<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}
