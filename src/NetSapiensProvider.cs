/*
 * Reads a NetSapiens account over its REST API and turns it into the app's user profile, device
 * profiles, policies, editable settings and licensing credentials. Every public operation runs
 * through WithRestClient, which locks per account, builds a RestClient from tokens cached in
 * Preferences under the CreatePrefTag key, and falls back to a fresh login for each server URI it
 * is offered. Settings read by InitializeConfig live in _items until SaveConfig writes them back
 * or DiscardChanges drops the edits. SaveConfig does nothing until InitializeConfig has succeeded,
 * because that call sets the credentials and subscriber id it needs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Device.NetSapiens.Client;
using Device.NetSapiens.Client.DTO.Json;
using Newtonsoft.Json;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Exceptions;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.Platform;
using UC.Common.Platform.Dialogs;
using UC.Common.Preferences;
using DataDirection = UC.Common.DataDirection;
using System.Net.Http;
using UC.Common.Extensions;
using System.Text.RegularExpressions;
using R = UC.Common.Resources.Resources;
using UC.Common.Configuration;

namespace Device.NetSapiens
{
    public partial class NetSapiensProvider : IProfileProvider, IProvider, IPolicyProvider, IConfigurationProvider, ICredentialsProvider
    {
        /// <summary>
        /// Keys are compared case-insensitively, so "free" finds the Free entry. Both listed
        /// policies map only to Calling.
        /// </summary>
        public static readonly Dictionary<string, ControlledFeature[]> PolicyNameToPolicyFeatureMap
            = new Dictionary<string, ControlledFeature[]>(StringComparer.OrdinalIgnoreCase)
            {
                { Policies.Free,       new[] { ControlledFeature.Calling } },
                { Policies.Unlimited,  new[] { ControlledFeature.Calling } }
            };

        /// <summary>
        /// Cleared and refilled by each InitializeConfig call. Edits made through GetOrAddItem stay
        /// pending until SaveConfig commits them or DiscardChanges reverts them.
        /// </summary>
        private readonly KeyValueItemDictionary      _items        = new KeyValueItemDictionary();
        /// <summary>
        /// Set only after InitializeConfig succeeds. SaveConfig returns early while this is null.
        /// </summary>
        private          LoginCredentials            _credentials;
        /// <summary>
        /// The subscriber's User value; WriteConfig uses it as the target of WriteUiConfig.
        /// </summary>
        private          string                      _id;
        /// <summary>
        /// WithRestClient takes this lock with the pref tag as its key, around reading and
        /// refreshing the token and making the REST call.
        /// </summary>
        private readonly AsyncDuplicateLock          _asyncLock    = new AsyncDuplicateLock();

        /// <summary>
        /// Used by GetCountry. Any key not listed here falls back to the US prefix default.
        /// </summary>
        private static readonly Dictionary<string, string> CountryMap
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { Branding.RegionalSetting.DeviceImportATPrefixKey, Branding.RegionalSetting.DeviceImportATPrefixDefaultValue },
                { Branding.RegionalSetting.DeviceImportDEPrefixKey, Branding.RegionalSetting.DeviceImportDEPrefixDefaultValue }
            };

        /// <summary>
        /// Built once. Its named group MatchKeySipSuffix holds the suffix of a device AOR, which
        /// GetDeviceProfiles compares with SipSuffix.
        /// </summary>
        private static readonly Regex RegexSipSuffixMatch = new Regex(R.PatnSipSuffixMatch, RegexOptions.Compiled);

        /// <summary>
        /// User-agent prefixes. GetDeviceProfiles compares them with device user agents, ignoring
        /// case.
        /// </summary>
        private const string _teamsConnector   = "Teams Connector";
        private const string _SipSoftphone     = "SIP Softphone";
        private const string _SnapMobileWeb    = "SNAPmobile Web";
        private const string _SnapMobileAndroid= "SNAPmobile";
        private const string _netSapiensVideo  = "netsapiens-video";

        /// <summary>
        /// The value under this UI config name is a JSON object of string settings. The value under
        /// the NDP name is passed to GetNdpServer.
        /// </summary>
        private const string ConfigurationUiConfigName = "GALNOTEC_CONFIGURATION";
        private const string NdpServerUiConfigName     = "PORTAL_DEVICE_NDP_SERVER";
        private const string _providerName             = "NetSapiensProvider";

        public string Id => NetSapiensConstants.Id;

        /// <summary>
        /// The branding value is parsed with ToSafe, and true is the fallback.
        /// </summary>
        private static bool AddHeaderIntercomInfo => Branding.Current.GetString(Branding.DeviceSetting.AddIntercomInfo).ToSafe(true);

        private static bool PopulateDevicesFromSubscriber => Branding.Current.GetString(Branding.DeviceSetting.PopulateFromSubscriber).ToSafe(true);

        private static bool ShowAllDevicePhones => Branding.Current.GetString(Branding.DeviceSetting.ShowAllDevicePhones).ToSafe(true);

        public static bool AddInternationalPrefix => Branding.Current.GetString(Branding.AddInternationalPrefix).ToSafe(false);

        public static string SipSuffix => Branding.Current.TryGetStringOrDefault(Branding.EnvironmentSetting.SipSuffix,R.EnvironmentSipSuffix);

        public static string ClientId => Branding.Current.GetString(Branding.FrameworkSettings.OAuth2ClientId);

        public static string ClientSecret => Branding.Current.GetString(Branding.FrameworkSettings.OAuth2ClientSecret);

        /// <summary>
        /// Swaps a refresh token for a new client and stores the new access token, the new refresh
        /// token and an absolute UTC expiry under the account's pref tag. For example,
        /// ExpiresInSeconds of 3600 received at 12:00 UTC stores 13:00. The stored domain and API
        /// version are left unchanged.
        /// </summary>
        public static async Task<RestClient> RefreshToken(string username, string server, RestClient.IUriProvider provider, string refreshToken, HttpClient client = null)
        {
            var id = CreatePrefTag(username, server);
            var apiVersion = Preferences.Default.GetString(Branding.NetSapiensConfigKey.RestClientApiVersion, id);
            var r = await RestClient.RefreshToken(ClientId, ClientSecret, provider, refreshToken, apiVersion, client);
            var info = r.StartupInfo;
            Preferences.Default.SetString(Branding.NetSapiensConfigKey.AccessToken, info.AccessToken, id);
            Preferences.Default.SetString(Branding.NetSapiensConfigKey.RefreshToken, info.RefreshToken, id);
            Preferences.Default.SetDateTime(Branding.NetSapiensConfigKey.ExpiresIn, DateTime.UtcNow.AddSeconds(info.ExpiresInSeconds), id);
            return r;
        }

        /// <summary>
        /// Joins username and server with JoinOnChar, lowercases the result, hashes it with SHA-1,
        /// adds PrefTag in front and lowercases again. Because of the lowercasing, "Alice" and
        /// "alice" on the same server share one tag and so share cached tokens.
        /// </summary>
        public static string CreatePrefTag(string username, string server) =>
            $"{username}{Branding.FrameworkSettings.JoinOnChar}{server}".ToLower().Pipe(v => $"{Branding.FrameworkSettings.PrefTag}{v.Sha1()}".ToLower());

        public static AccessToken GetAccessToken(string username, string server)
        {
            var tag         = CreatePrefTag(username, server);
            // When no expiry is stored, MaxValue is used, so the token counts as never expiring.
            var expiredIn   = Preferences.Default.GetDateTime(Branding.NetSapiensConfigKey.ExpiresIn, tag)   ?? DateTime.MaxValue;
            var accessToken = Preferences.Default.GetString  (Branding.NetSapiensConfigKey.AccessToken, tag);
            var refreshToken= Preferences.Default.GetString  (Branding.NetSapiensConfigKey.RefreshToken, tag);

            return new AccessToken(accessToken, refreshToken, expiredIn);
        }

        /// <summary>
        /// Uses the first subscriber record returned for the username.
        /// </summary>
        public Task<UserProfile> GetUserProfile(LoginCredentials credentials)
        {
            return WithRestClient(credentials, async client =>
            {
                var subscriber = (await client.GetSubscriber(credentials.Username))[0];
                var callingUrl = Branding.Current.TryGetStringOrDefault(Branding.EnvironmentSetting.ExternalCallingUrl, R.EnvironmentCall911ExternalUrl);
                // Strips PhoneNumberPrefix from the external calling URL. If the caller-id number
                // starts with what is left, that part is stripped from the number too. ExternalTel
                // then puts the prefix and the trimmed URL back in front. So a caller id that
                // already starts with the URL comes out as prefix plus caller id, and any other
                // caller id gets the URL added before it.
                var trimmedUrl = callingUrl.StripPrefix(Branding.NetSapiensProvider.PhoneNumberPrefix, StringComparison.OrdinalIgnoreCase);
                var prefix = subscriber.CallidNmbr.ToSafeString().StripPrefix(trimmedUrl, StringComparison.OrdinalIgnoreCase);

                return new UserProfile
                {
                    UserId        = credentials.Username,
                    Name          = $"{subscriber.FirstName}{Branding.FrameworkSettings.JoinOnChar}{subscriber.LastName}".Trim(),
                    Department    = subscriber.Group,
                    InternalTel   = subscriber.User,
                    ExternalTel   = $"{Branding.NetSapiensProvider.PhoneNumberPrefix}{trimmedUrl}{prefix}",
                    Email         = subscriber.Email
                };
            });
        }

        public static string GetCountry(string policy) => CountryMap.GetValueOrDefault(policy, Branding.RegionalSetting.DeviceImportUSPrefixDefaultValue);

        /// <summary>
        /// Builds the device list, always led by a SIP profile for the login itself. When the
        /// subscriber check runs, it adds a profile for each device that matches the SIP suffix. If
        /// no such device exists and branding allows it, it creates one. It also builds a
        /// dictionary of the subscriber's other devices, which the SIP profile offers as dialing
        /// endpoints.
        /// </summary>
        public Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials)
        {
            return WithRestClient(credentials, async client =>
            {
                var populatedFromSubscriber = false;
                var subscriber = (await client.GetSubscriber(credentials.Username))[0];

                // A missing setting defaults to false, so the subscriber check runs.
                var skipSubscriberCheck = Branding.Current.TryGetStringOrDefault(Branding.DeviceSetting.SkipSubscriberCheck, bool.FalseString).ToSafe(false);
                var devices = await client.GetDevices(subscriber.User, subscriber.Domain);
                // Reads the NDP UI config, takes the entry whose name matches, and passes its
                // value (possibly null) to GetNdpServer. The first server returned is used, or
                // null if none is.
                var ndpServer = (await client.GetNdpServer((await client.ReadUiConfig(subscriber.User, NdpServerUiConfigName))
                    .FirstOrDefault(c => c.ConfigName == NdpServerUiConfigName)
                    ?.ConfigValue)).FirstOrDefault();
                var uri = new Uri(credentials.Server);

                // Unlike the stored expiry, this token carries a relative lifetime in seconds
                // taken from the client's startup info.
                var accessToken = new AccessToken(client.StartupInfo.AccessToken, client.StartupInfo.RefreshToken, TimeSpan.FromSeconds(client.StartupInfo.ExpiresInSeconds));
                var pbxServer   = Branding.Current.TryGetStringOrDefault(Branding.EnvironmentSetting.AssignedPBXServer, R.EnvironmentServer);
                // A branded value of the form "host:port" is split into its two parts. If the port
                // is not a number, TryParse sets pbxPort to 0. A value with no colon, or with more
                // than one, is used whole as the host with port 5060.
                var pbxPort     = 5060;
                if (!pbxServer.IsNullOrEmpty())
                {
                    var hostPort = pbxServer.Split(':');
                    if (hostPort.Length == 2)
                    {
                        pbxServer = hostPort[0];
                        int.TryParse(hostPort[1], out pbxPort);
                    }
                }
                else
                {
                    // With no branded server, the NDP server is used, and failing that the host of
                    // the login URL.
                    pbxServer = ndpServer?.Hostname ?? uri.Host;
                    pbxPort   = ndpServer?.Port     ?? 5060;
                }
                var profiles = new List<DeviceProfile>();
                var endpoints = default(Dictionary<string, DialingEndpointInfo>);
                var order   = 0;

                // Devices without a user agent are left out. ToDictionary keys on Aor, so two
                // devices with the same Aor make it throw. The label is the first two
                // space-separated words of the user agent, joined by JoinOnChar. User agents
                // starting with the Mac or Windows prefix give DeskMobile, and all others give
                // Mobile. The last argument is true when the extension cut from the Aor equals
                // AorUser.
                if (!skipSubscriberCheck)
                {
                    endpoints = devices
                        .Where(d => !d.UserAgent.IsNullOrEmpty())
                        .ToDictionary(d => d.Aor,
                        d =>
                        {
                            var extension = d.Aor.StripPrefix(Branding.NetSapiensProvider.PhoneNumberPrefix, StringComparison.OrdinalIgnoreCase).SplitLeft(Branding.NetSapiensProvider.Connector);
                            var dialingEndpointInfo =
                                        new DialingEndpointInfo(d.Aor, d.Aor, string.Join(Branding.FrameworkSettings.JoinOnChar, d.UserAgent.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2)),
                                            d.UserAgent.StartsWith(NetSapiensConstants.DEVICE_USER_AGENT.Mac,     StringComparison.OrdinalIgnoreCase) ? DeviceClass.DeskMobile  :
                                            d.UserAgent.StartsWith(NetSapiensConstants.DEVICE_USER_AGENT.Windows, StringComparison.OrdinalIgnoreCase) ? DeviceClass.DeskMobile  : DeviceClass.Mobile,
                                            extension.Equals(d.AorUser, StringComparison.OrdinalIgnoreCase));
                            // ToDictionary enumerates eagerly, so ordinals run 0, 1, 2 and so on
                            // in device order.
                            dialingEndpointInfo.Ordinal = order++;
                            return dialingEndpointInfo;
                        });

                    // Only devices owned by the subscriber are considered. The Select is lazy, but
                    // AddRange enumerates it at once, so populatedFromSubscriber is already final
                    // when the check after this block reads it.
                    profiles.AddRange(devices
                        .Where(d => d.SubscriberName == subscriber.User)
                        .Select(d =>
                        {
                            var useragent = d.UserAgent?.ToLower() ?? string.Empty;
                            // Remove dialing endpoints for teams connector and 
                            // netsapiens video - snap to by just removing from the list
                            // client will discover them in the profile.
                            if (useragent.StartsWith(_teamsConnector, StringComparison.OrdinalIgnoreCase))
                            { 
                                // A Teams connector stays out of the endpoints but still goes
                                // through the suffix check below.
                                endpoints.Remove(d.Aor);
                            }
                            // A video device becomes a Snapdragon VideoSnapTo profile carrying
                            // only the login username, and is dropped from the endpoints.
                            if (useragent.StartsWith(_netSapiensVideo, StringComparison.OrdinalIgnoreCase))
                            {
                                endpoints.Remove(d.Aor);                            
                                return new DeviceProfile(d.Aor) 
                                { 
                                  DeviceClass = DeviceClass.Snapdragon, 
                                  DeviceType  = DeviceType.VideoSnapTo, 
                                  Username    = credentials.Username
                                };
                            }

                            var sipSuffix = SipSuffix;
                            var matchName = RegexSipSuffixMatch.Matches(d.Aor);
                            // An AOR the regex cannot match yields null, and the Where below
                            // filters it out.
                            if (matchName.Count == 0)
                                return null;

                            // The suffix is compared with the branded SipSuffix, ignoring case. A
                            // match gives a Snapdragon phone profile that uses the device's own
                            // SIP user and key against the resolved PBX host and port.
                            if (matchName[0].Groups[Branding.NetSapiensProvider.MatchKeySipSuffix].Value.Equals(sipSuffix, StringComparison.OrdinalIgnoreCase))
                            {
                                // PopulatedFromSubscriber devices exist
                                populatedFromSubscriber = true;
                                endpoints.Remove(d.Aor);
                                return new DeviceProfile(d.Aor)
                                {
                                    Username    = d.AorUser,
                                    Password    = d.AuthenticationKey,
                                    Server      = pbxServer,
                                    Port        = pbxPort,
                                    Domain      = d.SubscriberDomain,
                                    Extension   = d.Aor.StripPrefix(Branding.NetSapiensProvider.PhoneNumberPrefix, StringComparison.OrdinalIgnoreCase).SplitLeft(Branding.NetSapiensProvider.Connector),
                                    DeviceType  = DeviceType.Snapdragon,
                                    DeviceClass = DeviceClass.Phone,
                                    AccessToken = accessToken,
                                    CustomData  = { { Branding.DeviceSetting.PopulateFromSubscriber, bool.TrueString } }
                                }.WithAudioInfo().WithNetworkInfo();
                            }
                            return null;
                        })
                        .Where(d => d != null));

                    // Runs only when no existing device matched the suffix and branding allows it.
                    // It creates a device whose MAC field is the prefix, user, SipSuffix,
                    // Connector and domain, then reads that device back to get its AOR and key. If
                    // the read returns nothing, no profile is added.
                    if (!populatedFromSubscriber && PopulateDevicesFromSubscriber)
                    {
                        var macaddress  = $"{Branding.NetSapiensProvider.PhoneNumberPrefix}{subscriber.User}{SipSuffix}{Branding.NetSapiensProvider.Connector}{subscriber.Domain}";
                        await client.CreateDevice(subscriber.User, subscriber.Domain, macaddress);
                        var created = await client.GetDevices(subscriber.User, subscriber.Domain, macaddress);

                        if (created?.FirstOrDefault() != null)
                        {
                            var d = created[0];
                            endpoints.Remove(d.Aor);
                            profiles.Add(new DeviceProfile(d.Aor)
                            {
                                Username    = d.AorUser,
                                Password    = d.AuthenticationKey,
                                Server      = pbxServer,
                                Port        = pbxPort,
                                Domain      = d.SubscriberDomain,
                                Extension   = d.Aor.StripPrefix(Branding.NetSapiensProvider.PhoneNumberPrefix, StringComparison.OrdinalIgnoreCase).SplitLeft(Branding.NetSapiensProvider.Connector),
                                DeviceType  = DeviceType.Snapdragon,
                                DeviceClass = DeviceClass.Phone,
                                AccessToken = accessToken,
                                CustomData  = { { Branding.DeviceSetting.PopulateFromSubscriber, bool.TrueString } }
                            }.WithAudioInfo().WithNetworkInfo());
                        }
                    }
                }

                // When ShowAllDevicePhones is off, the main profile gets no dialing endpoints. The
                // same happens when the subscriber check was skipped, because endpoints then stays
                // null.
                if (!ShowAllDevicePhones)
                    endpoints = null;

                // Inserted at index 0 so that the login's own SIP profile always comes first. It
                // uses the domain and API version reported by the REST client.
                profiles.Insert(0, new DeviceProfile(Branding.NetSapiensProvider.PhoneNumberPrefix + credentials.Username)
                {
                    Username        = credentials.Username,
                    Password        = credentials.Password,
                    Server          = credentials.Server,
                    DeviceType      = DeviceType.Sip,
                    DeviceClass     = DeviceClass.Mobile,
                    Domain          = client.StartupInfo.Domain,
                    Extension       = subscriber.User,
                    AccessToken     = accessToken,
                    DialingEndpoints= endpoints?.Values.ToArray(),
                    PlatformVersion = client.StartupInfo.ApiVersion
                });
                return profiles.ToArray();
            });
        }

        /// <summary>
        /// Only the Free policy can be active, and only when the subscriber's Scope is exactly
        /// Free. Every other policy is always returned inactive. partnerId is not read.
        /// </summary>
        public Task<Policy[]> GetPolicies(LoginCredentials credentials, string partnerId)
        {
            return WithRestClient(credentials, async client =>
            {
                var subscriber  = (await client.GetSubscriber(credentials.Username))[0];
                var policies    = new List<Policy>();

                policies.Add(new Policy() { Id = Policies.Free, PolicyFeature = ControlledFeature.Calling, IsActive = new[] { Policies.Free }.Contains(subscriber.Scope) });

                policies.Add(new Policy() { Id = Policies.Voicemail, PolicyFeature = ControlledFeature.Voicemail, IsActive = false });
                policies.Add(new Policy() { Id = Policies.Unlimited, PolicyFeature = ControlledFeature.Chat, IsActive = false });
                policies.Add(new Policy() { Id = Policies.Parking, PolicyFeature = ControlledFeature.CallParking, IsActive = false });
                policies.Add(new Policy() { Id = Policies.PublicAddress, PolicyFeature = ControlledFeature.PublicAddress, IsActive = false });

                return policies.ToArray();
            });
        }

        public event EventHandler PoliciesChanged;

        public KeyValueItem GetOrAddItem(string key, string defaultValue = null) => _items.GetOrAddItem(key, defaultValue);

        /// <summary>
        /// Clears the items before parsing the stored JSON. If parsing fails, the error is logged
        /// and the items stay empty. _id and _credentials are set only after the REST call returns.
        /// </summary>
        public async Task InitializeConfig(LoginCredentials creds, string partnerId)
        {
            var subscriber = await WithRestClient(creds, async client =>
            {
                var u = (await client.GetSubscriber(creds.Username))[0];
                var internalConfig = (await client.ReadUiConfig(u.User, ConfigurationUiConfigName)).FirstOrDefault()?.ConfigValue;
                _items.Clear();
                try
                {
                    var cfg = internalConfig?.DeserializeFromJson<Dictionary<string, string>>();
                    if (cfg != null) _items.AddRange(cfg.ToDictionary(k => k.Key, v => new KeyValueItem(v.Key, v.Value)));
                }
                catch { Logger.Error(LoggingConfiguration.RuleId.Extensions, string.Empty, "InternalConfig could not be deserialized."); }
                return u;
            });
            _id = subscriber.User;
            _credentials = creds;
        }

        public IEnumerable<KeyValueItem> Items => _items.Values;

        /// <summary>
        /// WriteConfig runs first and the commit comes after it. If the write throws, the edits
        /// stay pending and can still be saved or discarded.
        /// </summary>
        public async Task SaveConfig()
        {
            if (_credentials == null)
                return;

            await WithRestClient(_credentials, WriteConfig);
            _items.CommitChanges();
        }

        /// <summary>
        /// Writes every current item value as indented JSON under the configuration UI name. The
        /// bool result only satisfies the type of WithRestClient; callers ignore it.
        /// </summary>
        private async Task<bool> WriteConfig(RestClient client)
        {
            var config = _items.ToDictionary(k => k.Key, v => v.Value.Value);
            await client.WriteUiConfig(_id, ConfigurationUiConfigName, config.SerializeToJson(Formatting.Indented));
            return false;
        }

        public Task DiscardChanges()
        {
            _items.DiscardChanges();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Works on a clone, so the caller's credentials are not changed. When
        /// AddHeaderIntercomInfo is off, LicensingUsername becomes user, Connector, domain.
        /// </summary>
        public Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string partnerId, bool auto)
        {
            return WithRestClient(creds, async client =>
            {
                var subscriber = (await client.GetSubscriber(creds.Username))[0];
                var cfgcreds = (LoginCredentials)creds.Clone();
                if (!AddHeaderIntercomInfo)
                {
                    cfgcreds.LicensingUsername = $"{subscriber.User}{Branding.NetSapiensProvider.Connector}{subscriber.Domain}";
                }
                return cfgcreds;
            });
        }

        public event EventHandler ConfigurationChanged;

        /// <summary>
        /// Runs func with a client for the account, holding the account's lock the whole time.
        /// </summary>
        private async Task<T> WithRestClient<T>(LoginCredentials creds, Func<RestClient, Task<T>> func)
        {
            var id          = CreatePrefTag(creds.Username, creds.Server);
            var exceptions  = new List<Exception>();
            using (await _asyncLock.LockAsync(id))
            {
                var accessToken = Preferences.Default.GetString (Branding.NetSapiensConfigKey.AccessToken, id);
                var refreshToken= Preferences.Default.GetString (Branding.NetSapiensConfigKey.RefreshToken, id);
                var domain      = Preferences.Default.GetString (Branding.NetSapiensConfigKey.RestClientDomain, id);
                // A missing expiry becomes MaxValue, so the stored token is used as-is and never
                // refreshed.
                var expiresIn   = Preferences.Default.GetDateTime(Branding.NetSapiensConfigKey.ExpiresIn, id)         ?? DateTime.MaxValue;
                var apiVersion  = Preferences.Default.GetString(Branding.NetSapiensConfigKey.RestClientApiVersion, id);

                var uriProvider = await NetSapiensUriProvider.CreateFromBranding(creds.Server);
                // Each server URI gets one attempt with the cached or refreshed token, then one
                // attempt with a fresh login. The first success returns at once.
                while (uriProvider.MoveNext(false))
                {
                    try
                    {
                        RestClient client;
                        // The branch is chosen by the cached state. With no access token, it logs
                        // in and stores everything. With an expired token and a refresh token, it
                        // refreshes. Otherwise it wraps the cached token with its remaining
                        // lifetime in seconds.
                        if (string.IsNullOrEmpty(accessToken))
                        {
                            // New token 
                            client = await RestClient.Authenticate(creds.Username, creds.Password, ClientId, ClientSecret, uriProvider, AskMfaCode);
                            var info = client.StartupInfo;
                            Preferences.Default.SetString(Branding.NetSapiensConfigKey.AccessToken, info.AccessToken, id);
                            Preferences.Default.SetString(Branding.NetSapiensConfigKey.RefreshToken, info.RefreshToken, id);
                            Preferences.Default.SetString(Branding.NetSapiensConfigKey.RestClientDomain, info.Domain, id);
                            Preferences.Default.SetString(Branding.NetSapiensConfigKey.RestClientApiVersion, info.ApiVersion, id);
                            Preferences.Default.SetDateTime(Branding.NetSapiensConfigKey.ExpiresIn, DateTime.UtcNow.AddSeconds(info.ExpiresInSeconds), id);
                        }
                        else if (expiresIn < DateTime.UtcNow && !string.IsNullOrEmpty(refreshToken))
                        {
                            // Refresh Existing
                            client = await RefreshToken(creds.Username, creds.Server, uriProvider, refreshToken);
                        }
                        else
                        {
                            client = new RestClient(new RestClient.ClientStartupInfo { AccessToken = accessToken, RefreshToken = refreshToken, Domain = domain, ExpiresInSeconds = (long)(expiresIn - DateTime.UtcNow).TotalSeconds, ApiVersion = apiVersion }, uriProvider, null);
                        }
                        DataLogger.Log(NetSapiensConstants.Id, DataDirection.Send, NetSapiensConstants.NS_PROVIDER_USING + apiVersion);
                        // The client is disposed once func completes, whether it succeeds or
                        // throws.
                        using (client)
                            return await func(client);
                    }
                    catch (Exception ex)
                    {
                        // An InvalidOperationException is reported as invalid credentials straight
                        // away, without the fresh-login retry.
                        if (ex is InvalidOperationException)
                            throw new AuthoritiveFailureException(AuthoritiveFailureException.FailureType.InvalidCredentials);

                        try
                        {
                            // Retries on the same URI with username and password. The new tokens,
                            // domain and expiry are stored before func runs.
                            using (var client = await RestClient.Authenticate(creds.Username, creds.Password, ClientId, ClientSecret, uriProvider, AskMfaCode))
                            {
                                UpdateStartupInfo(client.StartupInfo, id, creds);
                                return await func(client);
                            }
                        }
                        catch (Exception retryException)
                        {
                            if (retryException is InvalidOperationException)
                                throw new AuthoritiveFailureException(AuthoritiveFailureException.FailureType.InvalidCredentials);

                            var httpException = retryException as HttpResponseException;
                            // A 4xx status on the retry also means invalid credentials. Any other
                            // failure is recorded, and the loop moves on to the next URI.
                            if (httpException != null && 400 <= (int)httpException.StatusCode && (int)httpException.StatusCode <= 499)
                                throw new AuthoritiveFailureException(AuthoritiveFailureException.FailureType.InvalidCredentials, retryException);

                            exceptions.Add(retryException);
                        }
                    }
                }
            }
            // Reached only when every URI failed. It holds one exception per failed retry, and
            // none if the provider gave no URI.
            throw new AggregateException(exceptions);
        }

        /// <summary>
        /// Stores the tokens, the domain and the absolute UTC expiry under the tag. The stored API
        /// version stays as it was.
        /// </summary>
        private void UpdateStartupInfo(RestClient.ClientStartupInfo info, string id, LoginCredentials creds)
        {
            Preferences.Default.SetString(Branding.NetSapiensConfigKey.AccessToken, info.AccessToken, id);
            Preferences.Default.SetString(Branding.NetSapiensConfigKey.RefreshToken, info.RefreshToken, id);
            Preferences.Default.SetString(Branding.NetSapiensConfigKey.RestClientDomain, info.Domain, id);
            Preferences.Default.SetDateTime(Branding.NetSapiensConfigKey.ExpiresIn, DateTime.UtcNow.AddSeconds(info.ExpiresInSeconds), id);
        }

        /// <summary>
        /// Passed to RestClient.Authenticate as its callback for a verification code. The text the
        /// user enters in the dialog becomes the task's result.
        /// </summary>
        internal static Task<string> AskMfaCode() => Platform.Current.ShowInputDialog("NetSapiens Provider", "Unable to authenticate,\nplease enter verification key", Branding.NetSapiensProvider.DefaultCountry);
    }
}
