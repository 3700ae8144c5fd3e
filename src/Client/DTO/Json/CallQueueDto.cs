/*
 * Maps one call queue JSON object onto four string properties through Newtonsoft.Json attributes,
 * with no logic; a missing key leaves its property null.
 */
using Newtonsoft.Json;

namespace Device.NetSapiens.Client.DTO.Json
{
    public class CallQueueDto
    {
        [JsonProperty("queue_name")]
        public string QueueName { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("huntgroup_option")]
        public string HuntgroupOption { get; set; }
    }
}
