/*
 * Manages the NetSapiens connection and its four features, which all read one shared ApiData
 * behind an async lock. InnerLoad turns the device config into a State with a URI provider. Each
 * keep-alive runs Load through UpdateObject, which keeps the current ApiData while its socket is
 * connected and its token unexpired. Otherwise Load refreshes the token or builds a REST client,
 * reads subscriber and devices, and sets the owner contacts. It then connects and subscribes the
 * socket with events routed to the telephony feature, and swaps in new ApiData. A rebuilt
 * connection re-runs agent queue discovery and marks the device ready, and queue login states are
 * refreshed on every pass. Any failure clears the data with an error hook state and rethrows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Device.NetSapiens.Client;
using Device.NetSapiens.Client.DTO.Json;
using Device.NetSapiens.Client.SocketDTO;
using UC.Common;

namespace Device.NetSapiens
{
    using UC.Common.Core;
    using System.Net.Http;
    using UC.Common.Branding;
    using UC.Common.Contacts;
    using UC.Common.Device;
    using UC.Common.Device.Features;
    using UC.Common.Extensions;
    using UC.Common.Logging;
    using UC.Common.Misc;
    using UC.Common.Networking;

    [
        DeviceDescription("NetSapiens", DeviceType = DeviceType.NetSapiens,
        Author = "Galnotec", BrandingDescription = "NetSapiensPlatformNameString")
    ]
    public partial class NetSapiensDevice : DeviceBase, IDisposable
    {
        /// <summary>
        /// Null when unloaded; features take the reader lock, while load and unload replace the
        /// object.
        /// </summary>
        private readonly AsyncLocked<ApiData> _apiDataLocked = new AsyncLocked<ApiData>();

        private readonly TelephonyFeature _telephonyFeature;
        private readonly AgentFeature _agentFeature;
        private readonly PeerFeature _peerFeature;
        private readonly CallHistoryFeature _callHistoryFeature;

        public NetSapiensDevice()
            : base(DeviceType.NetSapiens)
        {
            _telephonyFeature = new TelephonyFeature(this);
            _callHistoryFeature = new CallHistoryFeature(this);
            _peerFeature = new PeerFeature(this);
            _agentFeature = new AgentFeature(this);
        }

        public override IFeature GetFeature(FeatureType type)
        {
            // Feature types not listed return null.
            return type switch
            {
                FeatureType.Telephony => _telephonyFeature,
                FeatureType.CallHistory => _callHistoryFeature,
                FeatureType.Peer => _peerFeature,
                FeatureType.Agent => _agentFeature,
                _ => null
            };
        }

        protected override async Task KeepAliveProc(KeepAliveState arg)
        {
            var state = arg.InitialState.Cast<State>();

            try
            {
                // True only when Load built new API data, so queue discovery reruns only after
                // reconnecting.
                if (await UpdateObject(state))
                {
                    await _agentFeature.Monitor();
                    ReadyState(true, HookState.Connected);
                }

                await _agentFeature.RequestGetCallQueueInfo();
            }
            catch (Exception)
            {
                // On any failure the URI provider is moved on, the API data is disposed and
                // cleared with HookState.Error, and the exception is rethrown to the keep-alive
                // caller.
                state.UriProvider.MoveNext(true);
                await UnloadApiData(HookState.Error);
                throw;
            }
        }

        protected override async Task<object> InnerLoad(DeviceLoadInfo cfg)
        {
            var uriProvider = await NetSapiensUriProvider.CreateFromBranding(cfg.Host);

            uriProvider.MoveNext(true);

            return new State
            {
                Id = cfg.Id,
                Username = cfg.Username,
                Password = cfg.Password,
                Domain = cfg.Domain,
                Host = cfg.Host,
                UriProvider = uriProvider
            };
        }

        protected override Task InnerUnload(bool reset)
        {
            return UnloadApiData();
        }

        private async Task UnloadApiData(HookState hookState = HookState.Disconnected)
        {
            try
            {
                // Disposes the current data, which may already be null, and stores null, so later
                // feature calls see no connection.
                await _apiDataLocked.UpdateObject(o =>
                {
                    o?.Dispose();
                    return Task.FromResult<ApiData>(null!);
                });
            }
            finally
            {
                // Runs even if the update throws, so the ready state always ends false with the
                // given hook state.
                ReadyState(false, hookState);
            }
        }

        // disposable

        public void Dispose()
        {
            _peerFeature?.Dispose();
            // Stops the telephony scheduler so no delayed endpoint removal fires after disposal.
            _telephonyFeature.Dispose();
        }

        // http client

        private HttpClient CreateHttpClient()
        {
            return HttpClientFactory.Default.CreateHttpClient(CreateHandler);
        }

        private HttpMessageHandler CreateHandler(HttpClientHandler clientHandler)
        {
            // Logs request and response traffic in both directions under the device type.
            return new HttpClientLoggingHandler2(clientHandler, (s) =>
            {
                DataLogger.Log(DeviceType.ToString(), DataDirection.ToDevice, s);
            }, (s) =>
            {
                DataLogger.Log(DeviceType.ToString(), DataDirection.FromDevice, s);
            });
        }

        /// <summary>
        /// Load settings kept for the device's lifetime and reused on every reconnect.
        /// </summary>
        private class State
        {
            public string Password { get; set; }
            public string Username { get; set; }
            public string Host { get; set; }
            public string Domain { get; set; }
            public string Id { get; set; }
            public NetSapiensUriProvider UriProvider { get; set; }
        }

        /// <summary>
        /// One live connection: REST and socket clients plus the subscriber and its devices. Id and
        /// Domain come from the subscriber record, and call-center status from its scope.
        /// </summary>
        private class ApiData : IDisposable
        {
            public SubscriberDto Subscriber { get; set; }

            public bool IsCallCenterUser => this.Subscriber.Scope.Equals(NetSapiensProvider.ScopeCallCenter, StringComparison.OrdinalIgnoreCase);

            public string Id => this.Subscriber.User;

            public string Domain => this.Subscriber.Domain;

            public State LoadInfo { get; set; }

            public DeviceDto[] Devices { get; set; }

            public RestClient RestClient { get; set; }
            public SocketClient SocketClient { get; set; }

            public void Dispose()
            {
                SocketClient?.Dispose();
                RestClient?.Dispose();
            }
        }

        private Task<bool> UpdateObject(State loadInfo)
        {
            return _apiDataLocked.UpdateObjectForResult<bool>(o => Load(loadInfo, o), null);
        }

        /// <summary>
        /// Returns whether new data was built, together with the data to store.
        /// </summary>
        private async Task<Tuple<bool, ApiData>> Load(State loadInfo, ApiData? s)
        {
            var tokenResult = NetSapiensProvider.GetAccessToken(loadInfo.Username, loadInfo.Host);

            RestClient? restClient = null;

            // A connected socket with a valid token is reused unchanged. With an expired token,
            // the refresh is attempted here, if possible, before a whole new connection is built
            // below.
            if (s?.SocketClient?.State == SocketClient.SocketState.Connected)
            {
                if (!tokenResult.IsExpired)
                {
                    return new Tuple<bool, ApiData>(false, s);
                }

                if (!string.IsNullOrEmpty(tokenResult.RefreshToken))
                {
                    try
                    {
                        restClient = await NetSapiensProvider.RefreshToken(loadInfo.Username, loadInfo.Host, loadInfo.UriProvider, tokenResult.RefreshToken, CreateHttpClient());
                        tokenResult = NetSapiensProvider.GetAccessToken(loadInfo.Username, loadInfo.Host);
                    }
                    catch
                    {
                        restClient?.Dispose();
                        throw;
                    }
                }
            }

            // If the token is still expired and a refresh token exists, it is refreshed again,
            // also for a disconnected socket.
            if (tokenResult.IsExpired && !string.IsNullOrEmpty(tokenResult.RefreshToken))
            {
                try
                {
                    restClient = await NetSapiensProvider.RefreshToken(loadInfo.Username, loadInfo.Host, loadInfo.UriProvider, tokenResult.RefreshToken, CreateHttpClient());
                    tokenResult = NetSapiensProvider.GetAccessToken(loadInfo.Username, loadInfo.Host);
                }
                catch
                {
                    restClient?.Dispose();
                    throw;
                }
            }

            // Without a refresh, a REST client is built from the stored token.
            if (restClient == null)
            {
                var restClientStartupInfo = new RestClient.ClientStartupInfo
                {
                    AccessToken = tokenResult.Value,
                    Domain = loadInfo.Domain,
                    ExpiresInSeconds = tokenResult.ExpiresInSeconds
                };

                restClient = new RestClient(restClientStartupInfo, loadInfo.UriProvider, CreateHttpClient());
            }

            var uri = restClient.UriProvider.BaseUri;

            var socketClient = new SocketClient(uri, (m, t) => DataLogger.Log(DeviceType.ToString(), DataDirection.ToDevice, m + Environment.NewLine + t), (m, t) => DataLogger.Log(DeviceType.ToString(), DataDirection.FromDevice, m + Environment.NewLine + t));

            try
            {
                var subscribers = await restClient.GetSubscriber(loadInfo.Username);
                // An empty subscriber list throws here, which disposes both clients and rethrows.
                var subscriber = subscribers[0];

                var devices = await restClient.GetDevices(subscriber.User, subscriber.Domain);

                SetSubscriberInfo(subscriber);

                // The handler is attached before Connect and the subscriptions, so no call event
                // is missed.
                socketClient.Call += (_, args) => _telephonyFeature.HandleCallEvent(args.Call);

                await socketClient.Connect();
                var subscribeArgs = new SubscribeDto
                {
                    Bearer = restClient.StartupInfo.AccessToken,
                    Domain = restClient.StartupInfo.Domain,
                    Filter = subscriber.User,
                    Type = NetSapiensProvider.SubscriberTypeSession
                };

                await socketClient.Subscribe(subscribeArgs);

                // The same request is sent a second time with the number subscription type.
                subscribeArgs.Type = NetSapiensProvider.SubscriberTypeNumber;
                await socketClient.Subscribe(subscribeArgs);

                // The old connection is disposed only after the new one is fully connected and
                // subscribed.
                s?.Dispose();

                return new Tuple<bool, ApiData>(true, new ApiData
                {
                    RestClient = restClient,
                    SocketClient = socketClient,
                    Subscriber = subscriber,
                    LoadInfo = loadInfo,
                    Devices = devices
                });
            }
            catch
            {
                socketClient.Dispose();
                restClient.Dispose();

                throw;
            }
        }

        /// <summary>
        /// The internal owner contact is the subscriber's user. The external one is DialPrefix,
        /// then the branding prefix with DialPrefix removed, then the caller-id number with that
        /// prefix removed. Prefix "1" and caller-id "15551234567" give DialPrefix + "1" +
        /// "5551234567".
        /// </summary>
        private void SetSubscriberInfo(SubscriberDto subscriber)
        {
            var name = (subscriber.FirstName + " " + subscriber.LastName).Trim();
            var branding = Branding.Current;
            var intDomainPrefix = branding.TryGetStringOrDefault(GalnotecBranding.INTERNAL_DOMAIN_PREFIX_ID, GalnotecBranding.INTERNAL_DOMAIN_PREFIX_DEFAULT);
            intDomainPrefix = intDomainPrefix.StripPrefix(NetSapiensProvider.DialPrefix, StringComparison.OrdinalIgnoreCase);

            var extDomain = subscriber.CallidNmbr.ToSafeString().StripPrefix(intDomainPrefix, StringComparison.OrdinalIgnoreCase);

            OwnerContactInt = CreateContact(new ContactInfo(subscriber.User.ToSafeString(), name));
            OwnerContactExt = CreateContact(new ContactInfo(NetSapiensProvider.DialPrefix + intDomainPrefix + extDomain, name));
        }
    }
}
