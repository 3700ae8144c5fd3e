/*
 * Wraps an HTTP API where every data request goes to one "sapi/" endpoint, and query parameters
 * named _object and _action pick the operation. The static factories Authenticate and RefreshToken
 * call the token endpoint and build a RestClient that holds the returned ClientStartupInfo. Each
 * instance method builds a parameter dictionary and funnels into GenericRequestForResultAsString,
 * which adds the bearer header from StartupInfo; many calls also take their domain from
 * StartupInfo.Domain. ResolveDns is separate and turns DNS SRV records into candidate base URIs.
 * Dispose releases the HttpClient that the instance holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Device.NetSapiens.Client.DTO.Json;
using Heijden.DNS;
using Heijden.Dns.Portable;
using UC.Common.Extensions;
using UC.Common.Networking;
using UC.Common.Utils;

namespace Device.NetSapiens.Client;

public partial class RestClient : IDisposable
{
    /// <summary>
    /// Values sent as the _object query parameter; each typed method below picks one.
    /// </summary>
    private static class ObjectNames
    {
        public const string Subscriber = "subscriber";

        public const string Call = "call";

        public const string Contact = "contact";

        public const string Cdr2 = "cdr2";

        public const string Device = "device";

        public const string NdpServer = "ndpserver";

        public const string CallQueue = "callqueue";

        public const string Agent = "agent";

        public const string UiConfig = "uiconfig";
    }

    /// <summary>
    /// Values sent as _action; one object takes several actions, e.g. the call object is used with
    /// answer, call, xfer, disconnect, hold and unhold.
    /// </summary>
    private static class ActionNames
    {
        public const string Read = "read";

        public const string Answer = "answer";

        public const string Call = "call";

        public const string Xfer = "xfer";

        public const string Disconnect = "disconnect";

        public const string HoldTerm = "hold_term";

        public const string HoldOrig = "hold_orig";

        public const string Unhold = "unhold";

        public const string Create = "create";

        public const string Update = "update";

        public const string Delete = "delete";

        public const string List = "list";
    }

    /// <summary>
    /// Token data from the token endpoint; instance requests read AccessToken for the header and
    /// Domain as a default domain parameter. RestClient itself never checks ExpiresInSeconds, so
    /// getting a new token means building a new RestClient through RefreshToken.
    /// </summary>
    public class ClientStartupInfo
    {
        public string AccessToken { get; set; }

        public long ExpiresInSeconds { get; set; }

        /// <summary>
        /// Built again on every request, so a later change to AccessToken through its setter
        /// affects all following calls.
        /// </summary>
        internal Dictionary<string, string> GetAuthorizationHeaders() => DictionaryUtils.CreateStringDictionaryAndAdd("authorization", "Bearer " + AccessToken);

        public string Domain { get; set; }

        public string RefreshToken { get; set; }

        public string ApiVersion { get; set; }
    }

    public interface IUriProvider
    {
        string BaseUri { get; }
    }

    private readonly HttpClient _httpClient;

    private readonly IUriProvider _uriProvider;

    private readonly ClientStartupInfo _startupInfo;

    public IUriProvider UriProvider => _uriProvider;

    /// <summary>
    /// A null httpClient makes the instance create its own, but Dispose disposes whichever client
    /// ends up here, including one the caller passed in.
    /// </summary>
    public RestClient(ClientStartupInfo authInfo, IUriProvider uriProvider, HttpClient? httpClient = null)
    {
        _uriProvider = uriProvider;
        _startupInfo = authInfo;
        _httpClient = httpClient ?? HttpClientFactory.Default.CreateHttpClient();
    }

    public ClientStartupInfo StartupInfo => _startupInfo;

    /// <summary>
    /// Sends a refresh_token grant. On success, the HttpClient, whether supplied or created here,
    /// moves into the new RestClient, which disposes it later. ApiVersion comes from the argument,
    /// not from the token response.
    /// </summary>
    public static async Task<RestClient> RefreshToken(string clientId, string clientSecret, IUriProvider uriProvider, string refreshToken, string apiVersion, HttpClient? httpClient = null)
    {
        // The token endpoint sits under the same sapi/ root that data requests use.
        Uri uri = new Uri(new Uri(uriProvider.BaseUri), "sapi/").Append("token");
        bool ownsHttpClient = false;
        if (httpClient == null)
        {
            httpClient = HttpClientFactory.Default.CreateHttpClient();
            ownsHttpClient = true;
        }
        try
        {
            AccessTokenDto accessTokenDto = await httpClient.PostContentForResultAs<AccessTokenDto>(uri.ToString(), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "client_secret", clientSecret },
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken }
            }));
            return new RestClient(new ClientStartupInfo
            {
                AccessToken = accessTokenDto.AccessToken,
                RefreshToken = accessTokenDto.RefreshToken,
                Domain = accessTokenDto.Domain,
                ExpiresInSeconds = accessTokenDto.ExpiresIn,
                ApiVersion = apiVersion
            }, uriProvider, httpClient);
        }
        catch
        {
            // Only a client created in this method is disposed on failure; a caller's client is
            // left for the caller, and the original exception is rethrown.
            if (ownsHttpClient)
            {
                httpClient.Dispose();
            }
            throw;
        }
    }

    public static async Task<List<string>?> ResolveDns(string baseUri, string dnsServer)
    {
        Response response = await new Resolver(dnsServer, 53).Query(new Uri(baseUri).Host, QType.SRV, QClass.IN);
        if (string.IsNullOrEmpty(response.Error) && response.RecordsSRV.Any())
        {
            Uri uri = new Uri(baseUri);
            return (from r in response.RecordsSRV.OrderBy(w => w.PRIORITY).ThenBy(u => u.WEIGHT)
                    select new UriBuilder(uri.Scheme, r.TARGET, r.PORT).ToString()).ToList();
        }
        return null;
    }

    /// <summary>
    /// Sends a password grant. If the response carries Mfa, it asks mfaProvider for a code and
    /// sends a second mfa grant. That grant uses the first response's AccessToken as mfa_token,
    /// plus its MfaType and MfaVendor. The temporary HttpClient is always disposed here, and the
    /// returned RestClient creates its own. Unlike RefreshToken, ApiVersion comes from the
    /// response.
    /// </summary>
    public static async Task<RestClient> Authenticate(string username, string password, string clientId, string clientSecret, IUriProvider uriProvider, Func<Task<string>> mfaProvider)
    {
        Uri uri = new Uri(new Uri(uriProvider.BaseUri), "sapi/").Append("token");
        HttpClient httpClient = HttpClientFactory.Default.CreateHttpClient();
        AccessTokenDto accessTokenDto;
        try
        {
            accessTokenDto = await httpClient.PostContentForResultAs<AccessTokenDto>(uri.ToString(), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "client_secret", clientSecret },
                { "grant_type", "password" },
                { "username", username },
                { "password", password }
            }));
            if (!string.IsNullOrEmpty(accessTokenDto.Mfa))
            {
                string mfaCode = await mfaProvider();
                if (string.IsNullOrEmpty(mfaCode))
                {
                    // Thrown before any second request; the outer finally still disposes the
                    // client.
                    throw new InvalidOperationException("MFA authentication is pending approval");
                }
                try
                {
                    accessTokenDto = await httpClient.PostContentForResultAs<AccessTokenDto>(uri.ToString(), new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "grant_type", "mfa" },
                        { "mfa_tx_id", "subscriber" },
                        { "client_id", clientId },
                        { "client_secret", clientSecret },
                        { "mfa_type", accessTokenDto.MfaType },
                        { "mfa_vendor", accessTokenDto.MfaVendor },
                        { "mfa_token", accessTokenDto.AccessToken },
                        { "mfa_code", mfaCode }
                    }));
                }
                catch (Exception ex)
                {
                    // Only a failure of the MFA post is wrapped; errors from the first post
                    // propagate unchanged.
                    throw new InvalidOperationException("Error authenticating with the MFA code", ex);
                }
            }
        }
        finally
        {
            httpClient.Dispose();
        }
        // Reached only when no exception was thrown, so accessTokenDto holds the MFA response when
        // MFA was needed, otherwise the first response.
        return new RestClient(new ClientStartupInfo
        {
            AccessToken = accessTokenDto.AccessToken,
            RefreshToken = accessTokenDto.RefreshToken,
            Domain = accessTokenDto.Domain,
            ExpiresInSeconds = accessTokenDto.ExpiresIn,
            ApiVersion = accessTokenDto.Apiversion
        }, uriProvider, null);
    }

    /// <summary>
    /// Builds the query in order _object, _action, _output=JSON, then urlParameters. Because the
    /// indexer replaces values, a urlParameters key such as "_output" overwrites the earlier value.
    /// For example, obj "call" and action "answer" give
    /// "…/sapi/?_object=call&amp;_action=answer&amp;_output=JSON". The content is posted as the
    /// body unchanged.
    /// </summary>
    public Task<string> GenericRequestForResultAsString(string obj, string action, HttpContent content, IDictionary<string, string>? urlParameters = null)
    {
        // Goes through UriBuilder so the query can be replaced as a whole; the ToString of the
        // collection from ParseQueryString URL-encodes keys and values.
        UriBuilder uriBuilder = new UriBuilder(new Uri(new Uri(UriProvider.BaseUri), "sapi/").ToString());
        NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
        query["_object"] = obj;
        query["_action"] = action;
        query["_output"] = "JSON";
        if (urlParameters != null)
        {
            foreach (KeyValuePair<string, string> urlParameter in urlParameters)
            {
                query[urlParameter.Key] = urlParameter.Value;
            }
        }
        uriBuilder.Query = query.ToString();
        return _httpClient.PostContentForResultAsString(uriBuilder.ToString(), content, StartupInfo.GetAuthorizationHeaders());
    }

    /// <summary>
    /// The dictionary becomes a form-encoded body, not query parameters; null posts an empty form.
    /// </summary>
    public Task<string> GenericRequestForResultAsString(string obj, string action, IDictionary<string, string> dict = null) => GenericRequestForResultAsString(obj, action, (dict == null) ? new FormUrlEncodedContent(Enumerable.Empty<KeyValuePair<string, string>>()) : new FormUrlEncodedContent(dict));

    /// <summary>
    /// The raw response text is parsed as JSON into T only after the whole string has been read.
    /// </summary>
    public async Task<T> GenericRequestForResultAsJson<T>(string obj, string action, IDictionary<string, string> dict) => (await GenericRequestForResultAsString(obj, action, dict)).DeserializeFromJson<T>();

    /// <summary>
    /// Optional arguments go through AddInlineIfNotDefault, while required ones use AddInline.
    /// </summary>
    public Task<NdpServerDto[]> GetNdpServer(string? cfgNdpServer = null) => GenericRequestForResultAsJson<NdpServerDto[]>(ObjectNames.NdpServer, ActionNames.Read, DictionaryUtils.CreateStringDictionary().AddInlineIfNotDefault("cfg_ndpserver", cfgNdpServer));

    public Task<AgentDto[]> ReadAgent(string? queue = null, string? device = null) => GenericRequestForResultAsJson<AgentDto[]>(ObjectNames.Agent, ActionNames.Read, DictionaryUtils.CreateStringDictionary().AddInline("domain", StartupInfo.Domain).AddInlineIfNotDefault("device", device).AddInlineIfNotDefault("cfg_queue", queue));

    /// <summary>
    /// Unlike ReadAgent, queue is added with AddInline even though it is optional.
    /// </summary>
    public Task UpdateAgentState(string device, string entryAction, string entryOption, string? queue = null) => GenericRequestForResultAsString(ObjectNames.Agent, ActionNames.Update, DictionaryUtils.CreateStringDictionary().AddInline("domain", StartupInfo.Domain).AddInline("cfg_queue", queue).AddInline("device", device)
        .AddInline("entry_action", entryAction)
        .AddInline("entry_option", entryOption));

    /// <summary>
    /// Sends the blob as a JSON file part of a multipart body. Since the body is multipart, domain,
    /// user and cfg_name travel as query parameters instead. The using disposes the content only
    /// after the awaited request finishes.
    /// </summary>
    public async Task WriteUiConfig(string user, string configName, string blob)
    {
        using MultipartFormDataContent content = new MultipartFormDataContent();
        StringContent stringContent = new StringContent(blob, Encoding.UTF8, "application/json");
        // Add without a name sets no disposition, so this header gives the part the field name
        // cfg_blob and a file name.
        stringContent.Headers.TryAddWithoutValidation("Content-Disposition", "form-data; name=\"cfg_blob\"; filename=\"filename.json\"");
        content.Add(stringContent);
        await GenericRequestForResultAsString(ObjectNames.UiConfig, ActionNames.Update, content, DictionaryUtils.CreateStringDictionary().AddInline("domain", StartupInfo.Domain).AddInline("user", user)
            .AddInline("cfg_name", configName));
    }

    public Task<ConfigDto[]> ReadUiConfig(string user, string configName) => GenericRequestForResultAsJson<ConfigDto[]>(ObjectNames.UiConfig, ActionNames.Read, DictionaryUtils.CreateStringDictionary().AddInline("domain", StartupInfo.Domain).AddInline("user", user)
        .AddInline("cfg_name", configName));

    /// <summary>
    /// Takes the domain as an argument instead of StartupInfo.Domain, so other domains can be
    /// queried.
    /// </summary>
    public Task<DeviceDto[]> GetDevices(string user, string domain, string? device = null) => GenericRequestForResultAsJson<DeviceDto[]>(ObjectNames.Device, ActionNames.Read, DictionaryUtils.CreateStringDictionary().AddInline("domain", domain).AddInline("user", user)
        .AddInlineIfNotDefault("device", device));

    public Task CreateDevice(string user, string domain, string device) => GenericRequestForResultAsString(ObjectNames.Device, ActionNames.Create, DictionaryUtils.CreateStringDictionary().AddInline("domain", domain).AddInline("user", user)
        .AddInline("device", device));

    public Task<CallQueueDto[]> GetCallQueue() => GenericRequestForResultAsJson<CallQueueDto[]>(ObjectNames.CallQueue, ActionNames.List, DictionaryUtils.CreateStringDictionary().AddInline("domain", StartupInfo.Domain));

    /// <summary>
    /// User is sent as "user@domain", and both dates are formatted to the minute, dropping seconds,
    /// with no time zone conversion.
    /// </summary>
    public Task<Cdr2Dto[]> GetCdr2(string user, string domain, DateTime startDate, DateTime endDate, int limit) => GenericRequestForResultAsJson<Cdr2Dto[]>(ObjectNames.Cdr2, ActionNames.Read, DictionaryUtils.CreateStringDictionary().AddInline("user", user + "@" + domain).AddInline("domain", domain)
        .AddInline("start_date", string.Format("{0:yyyy-MM-dd HH:mm}", startDate))
        .AddInline("end_date", string.Format("{0:yyyy-MM-dd HH:mm}", endDate))
        .AddInline("limit", limit.ToString()));

    /// <summary>
    /// Identifies the contact by first and last name, and also by cfg_uuid when contactId is given.
    /// </summary>
    public Task DeleteContact(string user, string? fn, string? ln, string? contactId) => GenericRequestForResultAsString(ObjectNames.Contact, ActionNames.Delete, DictionaryUtils.CreateStringDictionary().AddInline("domain", StartupInfo.Domain).AddInline("user", user)
        .AddInline("first_name", fn)
        .AddInline("last_name", ln)
        .AddInlineIfNotDefault("cfg_uuid", contactId));

    /// <summary>
    /// A null or empty contactId selects create; otherwise update with cfg_uuid. The response is
    /// parsed as a single ContactDto, not an array.
    /// </summary>
    public Task<ContactDto> CreateOrUpdateContact(string user, string? fn, string? ln, string? homePhone = null, string? cellPhone = null, string? workPhone = null, string? email = null, string? fax = null, string? contactId = null) => GenericRequestForResultAsJson<ContactDto>(ObjectNames.Contact, contactId.IsNullOrEmpty() ? ActionNames.Create : ActionNames.Update, DictionaryUtils.CreateStringDictionary().AddInline("domain", StartupInfo.Domain).AddInline("user", user)
        .AddInline("first_name", fn)
        .AddInline("last_name", ln)
        .AddInlineIfNotDefault("cfg_hphone", homePhone)
        .AddInlineIfNotDefault("cfg_cphone", cellPhone)
        .AddInlineIfNotDefault("cfg_wphone", workPhone)
        .AddInlineIfNotDefault("cfg_email", email)
        .AddInlineIfNotDefault("cfg_fax", fax)
        .AddInlineIfNotDefault("cfg_uuid", contactId));

    /// <summary>
    /// includeDomain maps to show_domain "yes" or "no".
    /// </summary>
    public Task<ContactDto[]> ReadContacts(string user, bool includeDomain = true) => GenericRequestForResultAsJson<ContactDto[]>(ObjectNames.Contact, ActionNames.Read, DictionaryUtils.CreateStringDictionary().AddInline("domain", StartupInfo.Domain).AddInline("show_domain", includeDomain ? "yes" : "no")
        .AddInline("user", user));

    /// <summary>
    /// Sends no domain, only the login.
    /// </summary>
    public Task<SubscriberDto[]> GetSubscriber(string login) => GenericRequestForResultAsJson<SubscriberDto[]>(ObjectNames.Subscriber, ActionNames.Read, DictionaryUtils.CreateStringDictionary().AddInline("cfg_login", login));

    /// <summary>
    /// Call-control methods name the call by cfg_uuid and the acting user as "userId@domain".
    /// Answer also sends entry_action "yes" and the bare userId as update_user.
    /// </summary>
    public Task Answer(string callId, string userId, string domain) => GenericRequestForResultAsString(ObjectNames.Call, ActionNames.Answer, DictionaryUtils.CreateStringDictionary().AddInline("cfg_uuid", callId).AddInline("user", userId + "@" + domain)
        .AddInline("entry_action", "yes")
        .AddInline("update_user", userId));

    public Task Hangup(string callId, string userId, string domain) => GenericRequestForResultAsString(ObjectNames.Call, ActionNames.Disconnect, DictionaryUtils.CreateStringDictionary().AddInline("cfg_uuid", callId).AddInline("user", userId + "@" + domain));

    /// <summary>
    /// holdOrig selects hold_orig, and false selects hold_term.
    /// </summary>
    public Task Hold(string callId, string userId, string domain, bool holdOrig) => GenericRequestForResultAsString(ObjectNames.Call, holdOrig ? ActionNames.HoldOrig : ActionNames.HoldTerm, DictionaryUtils.CreateStringDictionary().AddInline("cfg_uuid", callId).AddInline("user", userId + "@" + domain));

    public Task Unhold(string callId, string userId, string domain) => GenericRequestForResultAsString(ObjectNames.Call, ActionNames.Unhold, DictionaryUtils.CreateStringDictionary().AddInline("cfg_uuid", callId).AddInline("user", userId + "@" + domain));

    /// <summary>
    /// The destination is passed through AddPrefix with "sip:" (ignoring case) and gets "@" plus
    /// StartupInfo.Domain, not the domain argument.
    /// </summary>
    public Task TransferBlind(string callId, string userId, string domain, string sipDestinationWithoutDomain) => GenericRequestForResultAsString(ObjectNames.Call, ActionNames.Xfer, DictionaryUtils.CreateStringDictionary().AddInline("cfg_uuid", callId).AddInline("user", userId + "@" + domain)
        .AddInline("update_user", sipDestinationWithoutDomain.AddPrefix("sip:", StringComparison.OrdinalIgnoreCase) + "@" + StartupInfo.Domain));

    /// <summary>
    /// Attended transfer: the held call (cfg_uuid plus cfg_uuid_host) is joined with the consult
    /// call given as cfg_uuid_join.
    /// </summary>
    public Task TransferComplete(string heldCallId, string heldHost, string consultCallId, string userId, string domain) => GenericRequestForResultAsString(ObjectNames.Call, ActionNames.Xfer, DictionaryUtils.CreateStringDictionary().AddInline("cfg_uuid", heldCallId).AddInline("user", userId + "@" + domain)
        .AddInline("cfg_uuid_host", heldHost)
        .AddInline("cfg_uuid_join", consultCallId));

    /// <summary>
    /// A null or empty origination defaults to "sip:user@domain", e.g. user "101" and domain "d"
    /// give "sip:101@d". dst is sent both as dst and as update_user.
    /// </summary>
    public Task MakeCall(string user, string? origination, string domain, string callId, string dst)
    {
        if (origination.IsNullOrEmpty())
        {
            origination = "sip:" + user + "@" + domain;
        }
        return GenericRequestForResultAsString(ObjectNames.Call, ActionNames.Call, DictionaryUtils.CreateStringDictionary().AddInline("cfg_origination", origination).AddInline("cfg_uuid", callId)
            .AddInline("user", user + "@" + domain)
            .AddInline("entry_action", "yes")
            .AddInline("dst", dst)
            .AddInline("update_user", dst));
    }

    /// <summary>
    /// Disposes the HttpClient even when the caller supplied it; the null-conditional call makes a
    /// repeated or early Dispose harmless here.
    /// </summary>
    public void Dispose() => _httpClient?.Dispose();
}
