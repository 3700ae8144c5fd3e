/*
 * Binds a server's name, hostname and port, and a port outside Int32 range fails deserialization.
 */
using Newtonsoft.Json;

namespace Device.NetSapiens.Client.DTO.Json
{
    public class NdpServerDto
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("hostname")]
        public string Hostname { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }
    }
}
