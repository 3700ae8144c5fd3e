// Stand-in for the host's UC.Common framework: the provider side (provider interfaces, credentials, profiles, tokens, policies).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UC.Common.Configuration;
using UC.Common.Device;
using UC.Common.Misc;

namespace UC.Common.Core
{
    public interface IProvider
    {
        string Id { get; }
    }

    public interface IProfileProvider
    {
        Task<UserProfile> GetUserProfile(LoginCredentials credentials);

        Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials);
    }

    public interface IPolicyProvider
    {
        Task<Policy[]> GetPolicies(LoginCredentials credentials, string partnerId);

        event EventHandler PoliciesChanged;
    }

    public class UserProfile
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public string InternalTel { get; set; }
        public string ExternalTel { get; set; }
        public string Email { get; set; }
    }

    public enum DeviceClass { DeskMobile, Mobile, Phone, Snapdragon }

    /// <summary>A device the host can load, with what it needs to connect.</summary>
    public class DeviceProfile
    {
        public DeviceProfile(string id) => Id = id;

        public string Id { get; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Domain { get; set; }
        public string Extension { get; set; }
        public DeviceType DeviceType { get; set; }
        public DeviceClass DeviceClass { get; set; }
        public AccessToken AccessToken { get; set; }
        public DialingEndpointInfo[] DialingEndpoints { get; set; }
        public string PlatformVersion { get; set; }
        public Dictionary<string, string> CustomData { get; } = new Dictionary<string, string>();

        /// <summary>Set by WithAudioInfo: the host adds its audio settings when it loads the device.</summary>
        public bool HasAudioInfo { get; private set; }

        /// <summary>Set by WithNetworkInfo: the host adds its network settings when it loads the device.</summary>
        public bool HasNetworkInfo { get; private set; }

        public DeviceProfile WithAudioInfo()
        {
            HasAudioInfo = true;
            return this;
        }

        public DeviceProfile WithNetworkInfo()
        {
            HasNetworkInfo = true;
            return this;
        }
    }

    /// <summary>A registered device a call can be placed from or answered on.</summary>
    public class DialingEndpointInfo
    {
        public DialingEndpointInfo(string id, string aor, string name, DeviceClass deviceClass, bool isPrimary)
        {
            Id = id;
            Aor = aor;
            Name = name;
            DeviceClass = deviceClass;
            IsPrimary = isPrimary;
        }

        public string Id { get; }
        public string Aor { get; }
        public string Name { get; }
        public DeviceClass DeviceClass { get; }
        public bool IsPrimary { get; }
        public int Ordinal { get; set; }
    }

    public class AccessToken
    {
        public AccessToken(string value, string refreshToken, DateTime expiresUtc)
        {
            Value = value;
            RefreshToken = refreshToken;
            ExpiresUtc = expiresUtc;
        }

        public AccessToken(string value, string refreshToken, TimeSpan expiresIn)
            : this(value, refreshToken, expiresIn >= DateTime.MaxValue - DateTime.UtcNow ? DateTime.MaxValue : DateTime.UtcNow + expiresIn)
        {
        }

        public string Value { get; }
        public string RefreshToken { get; }
        public DateTime ExpiresUtc { get; }
        public bool IsExpired => DateTime.UtcNow >= ExpiresUtc;
        public long ExpiresInSeconds => IsExpired ? 0 : (long)(ExpiresUtc - DateTime.UtcNow).TotalSeconds;
    }

    public enum ControlledFeature { Calling, Voicemail, Chat, CallParking, PublicAddress }

    public class Policy
    {
        public string Id { get; set; }
        public ControlledFeature PolicyFeature { get; set; }
        public bool IsActive { get; set; }
    }

    public static class Policies
    {
        public const string Free = "Free";
        public const string Unlimited = "Unlimited";
        public const string Voicemail = "Voicemail";
        public const string Parking = "Parking";
        public const string PublicAddress = "PublicAddress";
    }
}

namespace UC.Common.Configuration
{
    public interface IConfigurationProvider
    {
        KeyValueItem GetOrAddItem(string key, string defaultValue = null);

        Task InitializeConfig(LoginCredentials creds, string partnerId);

        IEnumerable<KeyValueItem> Items { get; }

        Task SaveConfig();

        Task DiscardChanges();

        event EventHandler ConfigurationChanged;
    }

    public interface ICredentialsProvider
    {
        Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string partnerId, bool auto);
    }

    public class LoginCredentials : ICloneable
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public string LicensingUsername { get; set; }

        public object Clone() => MemberwiseClone();
    }
}
