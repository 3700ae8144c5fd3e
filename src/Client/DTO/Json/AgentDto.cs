/*
 * Maps the JSON keys entry_device, queue_list and entry_option onto three string properties for
 * Newtonsoft.Json; absent keys leave them null.
 */
using Newtonsoft.Json;

namespace Device.NetSapiens.Client.DTO.Json
{
    public class AgentDto
    {
        [JsonProperty("entry_device")]
        public string EntryDevice { get; set; }

        [JsonProperty("queue_list")]
        public string QueueList { get; set; }

        [JsonProperty("entry_option")]
        public string EntryOption { get; set; }
    }
}
