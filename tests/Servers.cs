/*
 * Fixture shared by the "server" collection. The constructor walks up from the test binaries to
 * find the stubs folder, installs node packages on the first run, and starts server.js. It blocks
 * until the server prints a line containing "listening", launches dnsmasq with a pid file, and
 * sets the OAuth2 client branding. Dispose kills the node process and the dnsmasq process named in
 * the pid file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Device.NetSapiens;
using UC.Common.Branding;
using UC.Common.Configuration;
using UC.Common.Device;
using UC.Common.Device.Features;
using Xunit;

// Starts the NetSapiens server stand-in (and dnsmasq, where installed) for the tests that need them.
public sealed class Servers : IDisposable
{
    public const string Url = "http://localhost:8001";

    private readonly Process _server;
    /// <summary>
    /// The fixed path in the temp folder lets Dispose find the dnsmasq process.
    /// </summary>
    private readonly string _dnsPidFile = Path.Combine(Path.GetTempPath(), "netsapiens-tests-dnsmasq.pid");

    public Servers()
    {
        var root = AppContext.BaseDirectory;
        // If no ancestor holds server.js, GetDirectoryName eventually returns null and
        // Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "stubs", "netsapiens", "server.js")))
            root = Path.GetDirectoryName(root)!;
        var dir = Path.Combine(root, "stubs", "netsapiens");

        // Packages are installed only when node_modules is absent, and the constructor waits for
        // npm to finish before starting the server.
        if (!Directory.Exists(Path.Combine(dir, "node_modules")))
            Process.Start(new ProcessStartInfo("npm", "ci --no-audit --no-fund") { WorkingDirectory = dir })!.WaitForExit();

        _server = Process.Start(new ProcessStartInfo("node", "server.js") { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        // The loop also ends if output stops before a "listening" line appears, because ReadLine
        // then returns null.
        while (_server.StandardOutput.ReadLine() is { } line && !line.Contains("listening")) { }
        // Output is still drained in the background so a full pipe buffer cannot block the server.
        _ = _server.StandardOutput.ReadToEndAsync();

        try { Process.Start("dnsmasq", $"--conf-file={Path.Combine(root, "stubs", "dns", "dnsmasq.conf")} --pid-file={_dnsPidFile}").WaitForExit(); }
        catch (System.ComponentModel.Win32Exception) { } // not installed: the server discovery test fails

        // The client id and secret are set once for every test. The contacts test passes the same
        // values to RestClient explicitly.
        Branding.Current.Set(Branding.FrameworkSettings.OAuth2ClientId, "uc-desktop");
        Branding.Current.Set(Branding.FrameworkSettings.OAuth2ClientSecret, "uc-secret");
    }

    public void Dispose()
    {
        _server.Kill();
        if (File.Exists(_dnsPidFile))
        {
            // The pid file holds the process id as text, and it is deleted so the next run starts
            // clean.
            Process.GetProcessById(int.Parse(File.ReadAllText(_dnsPidFile).Trim())).Kill();
            File.Delete(_dnsPidFile);
        }
    }
}

/// <summary>
/// ICollectionFixture makes xUnit create one Servers instance for all tests in the "server"
/// collection and dispose it after the last one.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<Servers> { }

// What the tests do as the host does: sign in through the provider, load a device, wait for what it reports.
public static class Host
{
    public static readonly DialingEndpoint Endpoint = new DialingEndpoint(null);

    public static LoginCredentials Creds(string user, string password) =>
        new LoginCredentials { Username = user + "@uc.example", Password = password, Server = Servers.Url };

    public static async Task<NetSapiensDevice> Load(string user, string password)
    {
        var creds = Creds(user, password);
        // Signing in through the provider first means a token is already stored before the device
        // loads.
        await new NetSapiensProvider().GetUserProfile(creds);
        var device = new NetSapiensDevice { KeepAliveInterval = TimeSpan.FromSeconds(1) };
        await device.Load(new DeviceLoadInfo { Username = creds.Username, Password = creds.Password, Domain = "uc.example", Host = Servers.Url });
        return device;
    }

    public static TelephonyFeature<NetSapiensDevice> Telephony(this NetSapiensDevice device) =>
        (TelephonyFeature<NetSapiensDevice>)device.GetFeature(FeatureType.Telephony);

    /// <summary>
    /// This polls until some call matches, then returns it with Single, which throws if more than
    /// one call matches.
    /// </summary>
    public static async Task<Call> CallIn(this NetSapiensDevice device, Func<Call, bool> match)
    {
        await Until(() => device.Telephony().CallHub.Calls.Any(match));
        return device.Telephony().CallHub.Calls.Single(match);
    }

    public static async Task Until(Func<bool> probe)
    {
        // The probe is polled up to 100 times, 100 ms apart, so it waits about ten seconds at
        // most.
        for (var i = 0; i < 100 && !probe(); i++)
            await Task.Delay(100);
        // The probe is checked once more so a timeout shows up as a failed assertion rather than a
        // silent return.
        Assert.True(probe());
    }
}
