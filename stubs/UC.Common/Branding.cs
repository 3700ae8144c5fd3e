// Stand-in for the host's UC.Common framework: branding (values the host brands the plug-in with) and resources.
using System.Collections.Concurrent;

namespace UC.Common.Branding
{
    /// <summary>The host's branding: a string dictionary the host fills at run time (Set), read by key.</summary>
    public sealed class Branding
    {
        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        public static Branding Current { get; } = new Branding();

        public void Set(string key, string value) => _values[key] = value;

        public string GetString(string key) => _values.TryGetValue(key, out var value) ? value : null;

        public string TryGetStringOrDefault(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;

        public const string AddInternationalPrefix = "AddInternationalPrefix";

        public static class RegionalSetting
        {
            public const string DeviceImportATPrefixKey = "RegionalSetting.DeviceImportATPrefix";
            public const string DeviceImportDEPrefixKey = "RegionalSetting.DeviceImportDEPrefix";
            public const string DeviceImportATPrefixDefaultValue = "AT";
            public const string DeviceImportDEPrefixDefaultValue = "DE";
            public const string DeviceImportUSPrefixDefaultValue = "US";
        }

        public static class DeviceSetting
        {
            public const string AddIntercomInfo = "DeviceSetting.AddIntercomInfo";
            public const string PopulateFromSubscriber = "DeviceSetting.PopulateFromSubscriber";
            public const string ShowAllDevicePhones = "DeviceSetting.ShowAllDevicePhones";
            public const string SkipSubscriberCheck = "DeviceSetting.SkipSubscriberCheck";
        }

        public static class EnvironmentSetting
        {
            public const string SipSuffix = "EnvironmentSetting.SipSuffix";
            public const string ExternalCallingUrl = "EnvironmentSetting.ExternalCallingUrl";
            public const string AssignedPBXServer = "EnvironmentSetting.AssignedPBXServer";
        }

        public static class FrameworkSettings
        {
            public const string OAuth2ClientId = "FrameworkSettings.OAuth2ClientId";
            public const string OAuth2ClientSecret = "FrameworkSettings.OAuth2ClientSecret";
            public const string JoinOnChar = " ";
            public const string PrefTag = "netsapiens.";
        }

        /// <summary>Preference keys of the NetSapiens provider.</summary>
        public static class NetSapiensConfigKey
        {
            public const string AccessToken = "NetSapiensConfigKey.AccessToken";
            public const string RefreshToken = "NetSapiensConfigKey.RefreshToken";
            public const string ExpiresIn = "NetSapiensConfigKey.ExpiresIn";
            public const string RestClientDomain = "NetSapiensConfigKey.RestClientDomain";
            public const string RestClientApiVersion = "NetSapiensConfigKey.RestClientApiVersion";
        }

        public static class NetSapiensProvider
        {
            public const string PhoneNumberPrefix = "sip:";
            public const string Connector = "@";
            public const string MatchKeySipSuffix = "suffix";
            public const string DefaultCountry = "";
        }

        public static class NetSapiens
        {
            public static readonly BrandingSetting ServerLookup = new BrandingSetting("NetSapiens.ServerLookup");
        }

        public static class General
        {
            public static readonly BrandingSetting DnsServer = new BrandingSetting("General.DnsServer");
        }
    }

    /// <summary>One branding value, read from Branding.Current when asked.</summary>
    public sealed class BrandingSetting
    {
        public BrandingSetting(string key) => Key = key;

        public string Key { get; }

        public string Value => Branding.Current.GetString(Key);
    }

    public static class GalnotecBranding
    {
        public const string INTERNAL_DOMAIN_PREFIX_ID = "GalnotecBranding.InternalDomainPrefix";
        public const string INTERNAL_DOMAIN_PREFIX_DEFAULT = "+1";
    }
}

namespace UC.Common.Resources
{
    public static class Resources
    {
        /// <summary>Captures, in the group named Branding.NetSapiensProvider.MatchKeySipSuffix, the suffix of a device AOR such as sip:1001uc@domain.</summary>
        public const string PatnSipSuffixMatch = @"^sip:\d+(?<suffix>[^@]*)@";
        public const string EnvironmentSipSuffix = "uc";
        public const string EnvironmentCall911ExternalUrl = "";
        public const string EnvironmentServer = "";
    }
}
