using System;
using System.Diagnostics;
using System.IO;
using UC.Common.Branding;
using Xunit;

// Starts the NetSapiens server stand-in (and dnsmasq, where installed) for the tests that need them.
public sealed class Servers : IDisposable
{
    public const string Url = "http://localhost:8001";

    private readonly Process _server;
    private readonly string _dnsPidFile = Path.Combine(Path.GetTempPath(), "netsapiens-tests-dnsmasq.pid");

    public Servers()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "netsapiens", "server.js")))
            root = Path.GetDirectoryName(root)!;
        var dir = Path.Combine(root, "stubs", "netsapiens");

        if (!Directory.Exists(Path.Combine(dir, "node_modules")))
            Process.Start(new ProcessStartInfo("npm", "ci --no-audit --no-fund") { WorkingDirectory = dir })!.WaitForExit();

        _server = Process.Start(new ProcessStartInfo("node", "server.js") { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        while (_server.StandardOutput.ReadLine() is { } line && !line.Contains("listening")) { }
        _ = _server.StandardOutput.ReadToEndAsync();

        try { Process.Start("dnsmasq", $"--conf-file={Path.Combine(root, "stubs", "dns", "dnsmasq.conf")} --pid-file={_dnsPidFile}").WaitForExit(); }
        catch (System.ComponentModel.Win32Exception) { } // not installed: the server discovery test fails

        Branding.Current.Set(Branding.FrameworkSettings.OAuth2ClientId, "uc-desktop");
        Branding.Current.Set(Branding.FrameworkSettings.OAuth2ClientSecret, "uc-secret");
    }

    public void Dispose()
    {
        _server.Kill();
        if (File.Exists(_dnsPidFile))
        {
            Process.GetProcessById(int.Parse(File.ReadAllText(_dnsPidFile).Trim())).Kill();
            File.Delete(_dnsPidFile);
        }
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<Servers> { }
