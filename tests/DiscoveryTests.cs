using System;
using System.Threading.Tasks;
using Device.NetSapiens;
using Device.NetSapiens.Client;
using UC.Common.Branding;
using UC.Common.Device;
using Xunit;

[Collection("server")]
public class DiscoveryTests
{
    private const string SrvName = "_sapi._tcp.uc.example";

    [Fact]
    public async Task SignInAndDeviceGoPastTheDeadServerFoundFirst()
    {
        // With a lookup name set, the provider and device resolve servers through SRV instead of
        // using only the given URL.
        Branding.Current.Set("NetSapiens.ServerLookup", SrvName);
        Branding.Current.Set("General.DnsServer", "127.0.0.1");
        var device = new NetSapiensDevice { KeepAliveInterval = TimeSpan.FromSeconds(1) };
        try
        {
            var creds = Host.Creds("1003", "carol-pass");
            Assert.Equal("1003", (await new NetSapiensProvider().GetUserProfile(creds)).InternalTel);

            await device.Load(new DeviceLoadInfo { Username = creds.Username, Domain = "uc.example", Host = Servers.Url });
            // Right after Load, the device reports HookState.Error from the unresponsive first
            // server. Until then allows it about ten seconds to move on and become ready; the
            // one-second keep-alive interval keeps those retries quick.
            Assert.Equal(HookState.Error, device.HookState);
            await Host.Until(() => device.IsReady);
        }
        finally
        {
            // Only the lookup name is cleared; the DNS server setting stays in place for the other
            // tests.
            Branding.Current.Set("NetSapiens.ServerLookup", null);
            await device.Unload();
        }
    }

    [Fact]
    public async Task ServersAreOrderedByPriorityWithoutTheTrailingDot()
    {
        Branding.Current.Set("General.DnsServer", "127.0.0.1");
        var provider = await NetSapiensUriProvider.Create(Servers.Url, SrvName);

        // ResolvedUris are sorted by SRV priority and lose the trailing dot of each host name.
        Assert.Equal(new[] { "http://127.0.0.2:8001/", "http://localhost:8001/" }, provider.ResolvedUris);
        // ResolveDns itself keeps the trailing dots; the provider is where they are removed.
        Assert.Equal(new[] { "http://127.0.0.2.:8001/", "http://localhost.:8001/" }, await RestClient.ResolveDns("http://" + SrvName, "127.0.0.1"));
    }

    [Fact]
    public async Task NoAnswerLeavesTheOriginalUrl()
    {
        Branding.Current.Set("General.DnsServer", "127.0.0.1");

        // When the SRV name has no answer, the provider falls back to the URL it was given.
        Assert.Equal(new[] { Servers.Url }, (await NetSapiensUriProvider.Create(Servers.Url, "_none._tcp.uc.example")).ResolvedUris);
        // With no answer, ResolveDns returns null rather than an empty list.
        Assert.Null(await RestClient.ResolveDns("http://_none._tcp.uc.example", "127.0.0.1"));
    }
}
