/*
 * Holds the provider id, a message ending in a space so an API version can follow it directly, and
 * user-agent names for Mac and Windows.
 */
namespace Device.NetSapiens
{
    public static class NetSapiensConstants
    {
        public const string Id = "NetSapiens";

        public const string NS_PROVIDER_USING = "NetSapiensProvider using API version ";

        public static class DEVICE_USER_AGENT
        {
            public const string Mac     = "SNAP.HD Mac";
            public const string Windows = "SNAP.HD Windows";
        }
    }
}
