// Stand-in for the SocketIOClient.Newtonsoft.Json package (not served here): the socket.io client's
// JSON serializer, handing on to Newtonsoft.Json so that the DTOs' JsonProperty names are honoured.
using System.Collections.Generic;
using SocketIOClient.JsonSerializer;

namespace SocketIOClient.Newtonsoft.Json
{
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        public JsonSerializeResult Serialize(object[] data)
        {
            return new JsonSerializeResult
            {
                Json = global::Newtonsoft.Json.JsonConvert.SerializeObject(data),
                Bytes = new List<byte[]>()
            };
        }

        public T Deserialize<T>(string json) => global::Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);

        public T Deserialize<T>(string json, IList<byte[]> incomingBytes) => Deserialize<T>(json);
    }
}
