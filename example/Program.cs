// The example host: does what the UC desktop client does with the plug-in, then reads commands.
// Usage: dotnet run --project example -- SERVER_URL USER PASSWORD [key=value branding settings...]
using System;
using System.Linq;
using Device.NetSapiens;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Configuration;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;

// Each argument after the first three is split at its first '=' only, so "title=a=b" stores key
// "title" with value "a=b"; branding is set before the provider is created or asked for anything.
foreach (var setting in args.Skip(3).Select(a => a.Split('=', 2)))
    Branding.Current.Set(setting[0], setting[1]);

var creds = new LoginCredentials { Username = args[1], Password = args[2], Server = args[0] };
var provider = new NetSapiensProvider();
string Show(Contact c) => c == null ? "-" : $"{c.Tel} {c.Name}".Trim();

// The provider is queried in a fixed order: credentials, user profile, device profiles, policies
// and finally InitializeConfig, whose items PrintConfig then lists.
var cfgCreds = await provider.ProvideCredentials(creds, null, false);
Console.WriteLine($"credentials: {cfgCreds.Username} licensing {cfgCreds.LicensingUsername}");
var user = await provider.GetUserProfile(creds);
Console.WriteLine($"profile: {user.Name} / {user.Department} / {user.InternalTel} / {user.ExternalTel} / {user.Email}");
var profiles = await provider.GetDeviceProfiles(creds);
foreach (var p in profiles)
    Console.WriteLine($"device profile: {p.DeviceType} {p.DeviceClass} {p.Username} {p.Server}:{p.Port} endpoints: "
        + string.Join(", ", (p.DialingEndpoints ?? Array.Empty<DialingEndpointInfo>()).Select(e => $"{e.Aor} ({e.Name}{(e.IsPrimary ? ", primary" : "")})")));
foreach (var p in await provider.GetPolicies(creds, null))
    Console.WriteLine($"policy: {p.Id} {p.PolicyFeature} active={p.IsActive}");
await provider.InitializeConfig(creds, null);
void PrintConfig() => Console.WriteLine("config: " + string.Join(", ", provider.Items.Select(i => $"{i.Key}={i.Value}")));
PrintConfig();

// Only the first device profile is used; OrderByDescending on IsPrimary puts true first, so with
// endpoints A (not primary) and B (primary) B's Aor is chosen, and a profile without endpoints
// gives a null Aor.
var sip = profiles[0];
var endpoint = new DialingEndpoint(sip.DialingEndpoints?.OrderByDescending(e => e.IsPrimary).FirstOrDefault()?.Aor);
var device = new NetSapiensDevice();
var telephony = (TelephonyFeature<NetSapiensDevice>)device.GetFeature(FeatureType.Telephony);
var agent = (AgentFeature<NetSapiensDevice>)device.GetFeature(FeatureType.Agent);
// The handlers are attached before Load, so ready-state, call and queue events raised while
// loading are printed too.
device.ReadyStateChanged += (_, _) => Console.WriteLine($"ready: {device.IsReady} {device.HookState} owner {Show(device.OwnerContactInt)} / {Show(device.OwnerContactExt)}");
telephony.CallHub.CallChanged += (_, e) => Console.WriteLine(
    $"call {e.Call.HostId}: {(e.Removed ? "removed" : e.Call.CallState.ToString())} {e.Call.Direction} {Show(e.Call.CallerContact)} -> {Show(e.Call.CalledContact)}");
agent.CallCenterInfo += (_, e) => Console.WriteLine($"queue {e.Id}: logged in {(e.Info.TryGetValue(CallCenterInfoKeys.LoggedIn, out var v) ? v : "?")}");
await device.Load(new DeviceLoadInfo { Id = sip.Id, Username = sip.Username, Password = sip.Password, Domain = sip.Domain, Host = creds.Server });

// With no states given, any call matches; otherwise the last call in the hub whose state is listed
// is returned, or null if none matches, and that null is handed on to the telephony method.
Call Find(params CallState[] states) => telephony.CallHub.Calls.LastOrDefault(c => states.Length == 0 || states.Contains(c.CallState));
while (Console.ReadLine() is { } line)
{
    // At most three words are kept and empty entries dropped, so "set KEY some value" keeps "some
    // value" whole as the third word; a missing word gives null through ElementAtOrDefault.
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    var arg = words.ElementAtOrDefault(1);
    try
    {
        // An empty line gives a null command, which falls through to the help text.
        switch (words.FirstOrDefault())
        {
            case "call": Console.WriteLine($"placed {(await telephony.MakeCall(new PreparedNumber(arg), endpoint)).HostId}"); break;
            case "featurecall": Console.WriteLine($"placed {(await telephony.FeatureCall(new PreparedNumber(arg), endpoint)).HostId}"); break;
            case "answer": await telephony.Answer(Find(CallState.Ringing), endpoint); break;
            case "hangup": await telephony.Hangup(Find()); break;
            case "hold": await telephony.Hold(Find(CallState.Answered, CallState.AnsweredElsewhere)); break;
            case "unhold": await telephony.Unhold(Find(CallState.OnHold)); break;
            case "transfer": await telephony.TransferBlind(Find(), new PreparedNumber(arg), endpoint); break;
            case "deflect": await telephony.Deflect(Find(CallState.Ringing), new PreparedNumber(arg)); break;
            case "complete":
                // The held call is the last one on hold; its partner is the last call that is not
                // that one, and if there is none Last throws and the error is printed below.
                var held = Find(CallState.OnHold);
                await telephony.TransferComplete(held, telephony.CallHub.Calls.Last(c => c != held));
                break;
            case "history":
                foreach (var h in await ((CallHistoryFeature<NetSapiensDevice>)device.GetFeature(FeatureType.CallHistory)).FetchCallHistory())
                    Console.WriteLine($"history: {h.StartTimeUtc:u} {h.Direction} {Show(h.CallerContact)} -> {Show(h.CalledContact)} {h.Duration} answered={h.IsAnswered}");
                break;
            case "peers":
                foreach (var p in await ((PeerFeature<NetSapiensDevice>)device.GetFeature(FeatureType.Peer)).FetchPeers())
                    Console.WriteLine($"peer: {p.Id} {Show(p.Contact)} {p.Email} {p.Contact.Info.InternalInfo?.Department} {p.Contact.Info.InternalInfo?.Location}");
                break;
            case "queues":
                foreach (var q in await agent.FetchCallCenters())
                    Console.WriteLine($"queue: {q.Id} {q.Name} {q.PhoneNumber}");
                break;
            // The queue list is fetched again for each join or unjoin and matched on Id; an
            // unknown id makes First throw.
            case "join": await agent.Join((await agent.FetchCallCenters()).First(q => q.Id == arg)); break;
            case "unjoin": await agent.Unjoin((await agent.FetchCallCenters()).First(q => q.Id == arg)); break;
            case "config": PrintConfig(); break;
            // "set KEY" with no value assigns null to the item, which GetOrAddItem creates if the
            // key is new.
            case "set": provider.GetOrAddItem(arg).Value = words.ElementAtOrDefault(2); break;
            case "save": await provider.SaveConfig(); break;
            case "discard": await provider.DiscardChanges(); break;
            // Quitting unloads the device and returns, ending the program without reaching the
            // final Unload.
            case "quit": await device.Unload(); return;
            default: Console.WriteLine("commands: call N, featurecall N, answer, hangup, hold, unhold, transfer N, deflect N, complete, history, peers, queues, join Q, unjoin Q, config, set KEY VALUE, save, discard, quit"); break;
        }
    }
    catch (Exception ex)
    {
        // Any failing command is reported by message and the loop keeps reading input.
        Console.WriteLine($"error: {ex.Message}");
    }
}
// Reached when standard input ends and ReadLine returns null.
await device.Unload();
