/*
 * Exercises the call history, peer and agent features of loaded NetSapiens devices against the
 * shared server. Each test loads devices through Host.Load and casts the feature that GetFeature
 * returns to its concrete generic type. It then drives calls or queue changes and asserts on what
 * the feature fetches. Devices are unloaded in finally blocks, so a failed assertion does not
 * leave them loaded for the next test. The expected data assumes the server knows users 1001 to
 * 1004 and queues 8000 and 8001.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Device.NetSapiens;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.EventArgs;
using Xunit;

/// <summary>
/// Belonging to the "server" collection gives these tests the shared Servers fixture, and xUnit
/// does not run them in parallel with the collection's other tests.
/// </summary>
[Collection("server")]
public class DeviceFeatureTests
{
    /// <summary>
    /// The cast throws InvalidCastException if GetFeature returns another type for CallHistory.
    /// Each call fetches anew, so two calls may return different arrays.
    /// </summary>
    private static Task<CallHistoryItem[]> History(NetSapiensDevice device) =>
        ((CallHistoryFeature<NetSapiensDevice>)device.GetFeature(FeatureType.CallHistory)).FetchCallHistory();

    [Fact]
    public async Task HistoryHoldsAnsweredAndMissedCallsNewestFirst()
    {
        var alice = await Host.Load("1001", "alice-pass");
        var carol = await Host.Load("1003", "carol-pass");
        try
        {
            // This first call is hung up while carol's leg is still ringing, so carol's history
            // should record it as not answered.
            var missed = await alice.Telephony().MakeCall(new PreparedNumber("1003"), Host.Endpoint);
            // Waiting for carol to see the ringing call makes sure the hangup comes after the call
            // reached her.
            await carol.CallIn(c => c.CallState == CallState.Ringing);
            await alice.Telephony().Hangup(missed);

            var answered = await alice.Telephony().MakeCall(new PreparedNumber("1003"), Host.Endpoint);
            // CallIn picks with Single, so a ringing entry still left from the first call would
            // make it throw; the pause gives that call time to leave Ringing.
            await Task.Delay(1000);
            await carol.Telephony().Answer(await carol.CallIn(c => c.CallState == CallState.Ringing), Host.Endpoint);
            // Alice's side reports AnsweredElsewhere once carol answers. Waiting for that makes
            // sure the call counts as answered before alice hangs up.
            await Host.Until(() => answered.CallState == CallState.AnsweredElsewhere);
            await alice.Telephony().Hangup(answered);

            // Take(2) keeps only the two newest entries, because earlier tests may have left older
            // ones in the history.
            var history = (await History(carol)).Take(2).ToArray();
            // The answered call comes first and the missed call second, which is the newest-first
            // order the test name claims.
            Assert.Equal(new[] { (CallDirection.Incoming, true, "1001"), (CallDirection.Incoming, false, "1001") },
                history.Select(h => (h.Direction, h.IsAnswered, h.CallerContact.Tel)));
            // Each History call is a fresh fetch, and index 0 is expected to be alice's newest
            // call: the outgoing one to 1003.
            Assert.Equal((CallDirection.Outgoing, "1003"), ((await History(alice))[0].Direction, (await History(alice))[0].CalledContact.Tel));
        }
        finally { await alice.Unload(); await carol.Unload(); }
    }

    [Fact]
    public async Task HistoryAddsTheInternationalPrefixToLongNumbersWhenBranded()
    {
        var dave = await Host.Load("1004", "dave-pass");
        // The finally block resets the setting to null so later tests see the default again.
        Branding.Current.Set(Branding.AddInternationalPrefix, "true");
        try
        {
            // The 11-digit number is dialled first, so it ends up second in the newest-first
            // history.
            await dave.Telephony().Hangup(await dave.Telephony().MakeCall(new PreparedNumber("12125550199"), Host.Endpoint));
            await dave.Telephony().Hangup(await dave.Telephony().MakeCall(new PreparedNumber("2125550199"), Host.Endpoint));

            // For example, 12125550199 comes back as +12125550199, while the 10-digit 2125550199
            // stays as dialled.
            Assert.Equal(new[] { "2125550199", "+12125550199" }, (await History(dave)).Take(2).Select(h => h.CallerContact.Tel));
        }
        finally { Branding.Current.Set(Branding.AddInternationalPrefix, null); await dave.Unload(); }
    }

    [Fact]
    public async Task PeersAreTheDomainsSubscribers()
    {
        var alice = await Host.Load("1001", "alice-pass");
        try
        {
            var peers = await ((PeerFeature<NetSapiensDevice>)alice.GetFeature(FeatureType.Peer)).FetchPeers();

            // Sorting makes the check independent of the server's order. The list includes 1001,
            // the user who fetches it.
            Assert.Equal(new[] { "1001", "1002", "1003", "1004" }, peers.Select(p => p.Contact.Tel).OrderBy(t => t));
            var bob = peers.Single(p => p.Contact.Tel == "1002");
            // The peer Id is the extension with the domain, and department and location come from
            // the contact's internal info.
            Assert.Equal(("1002@uc.example", "Bob Jones", "bob.jones@uc.example", "Sales", "HQ"),
                (bob.Id, bob.Contact.Name, bob.Email, bob.Contact.Info.InternalInfo.Department, bob.Contact.Info.InternalInfo.Location));
        }
        finally { await alice.Unload(); }
    }

    [Fact]
    public async Task AgentQueuesAreJoinedAndUnjoined()
    {
        var carol = await Host.Load("1003", "carol-pass");
        var agent = (AgentFeature<NetSapiensDevice>)carol.GetFeature(FeatureType.Agent);
        var loggedIn = new Dictionary<string, object>();
        // The handler keeps the latest LoggedIn value for each queue id, or null when the event
        // lacks that key. The lock guards the dictionary against events raised on other threads.
        agent.CallCenterInfo += (_, e) => { lock (loggedIn) loggedIn[e.Id] = e.Info.TryGetValue(CallCenterInfoKeys.LoggedIn, out var v) ? v : null; };
        try
        {
            var queues = await agent.FetchCallCenters();
            // Pairs are sorted so the server's order does not matter.
            Assert.Equal(new[] { ("8000", "Support"), ("8001", "Sales") }, queues.Select(q => (q.Id, q.Name)).OrderBy(q => q));

            await agent.Join(queues.Single(q => q.Id == "8001"));
            // The test asserts right after Join without polling, so the events for both queues
            // must already have arrived. A missing key throws KeyNotFoundException, and a null
            // value fails the unboxing cast.
            lock (loggedIn) Assert.Equal((true, false), ((bool)loggedIn["8001"], (bool)loggedIn["8000"]));
            await agent.Unjoin(queues.Single(q => q.Id == "8001"));
            // After Unjoin, the latest event for 8001 must report the queue as logged out.
            lock (loggedIn) Assert.False((bool)loggedIn["8001"]);
        }
        finally { await carol.Unload(); }
    }

    [Fact]
    public async Task NonAgentHasNoQueues()
    {
        var alice = await Host.Load("1001", "alice-pass");
        try
        {
            // User 1001 is expected to belong to no call center, so the fetch returns an empty
            // list rather than throwing.
            Assert.Empty(await ((AgentFeature<NetSapiensDevice>)alice.GetFeature(FeatureType.Agent)).FetchCallCenters());
        }
        finally { await alice.Unload(); }
    }
}
