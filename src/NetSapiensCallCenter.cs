using Device.NetSapiens.Client.DTO.Xml;

using UCDevice = UC.Common.Device;
using uc = UC.Common.Device.Features;

using Device.NetSapiens.Client.DTO.Json;

using Common = UC.Common;

namespace Device.NetSapiens
{
    public class NetSapiensCallCenter : UCDevice.CallCenter
    {
        public NetSapiensCallCenter(uc.IAgentFeature parent, xmlCallqueue cq) : base(parent, cq.queue_name)
        {
            Name = cq.description;
        }

        public NetSapiensCallCenter(uc.IAgentFeature parent, Device.NetSapiens.Client.DTO.Json.CallQueueDto cq) : base(parent, cq.QueueName)
        {
            PhoneNumber = cq.QueueName;
            Name = cq.Description;
        }
    }
}
