/*
 * Builds a call center from either an XML or a JSON queue description, using the queue name as the
 * base identifier and the description as its name; only the JSON form also sets PhoneNumber.
 */
using Device.NetSapiens.Client.DTO.Json;
using Device.NetSapiens.Client.DTO.Xml;
using UC.Common.Device;
using UC.Common.Device.Features;

namespace Device.NetSapiens
{
    public class NetSapiensCallCenter : CallCenter
    {
        public NetSapiensCallCenter(IAgentFeature parent, xmlCallqueue cq) : base(parent, cq.queue_name)
        {
            Name = cq.description;
        }

        public NetSapiensCallCenter(IAgentFeature parent, Device.NetSapiens.Client.DTO.Json.CallQueueDto cq) : base(parent, cq.QueueName)
        {
            PhoneNumber = cq.QueueName;
            Name = cq.Description;
        }
    }
}
