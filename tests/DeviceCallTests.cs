/*
 * Integration tests that load devices by extension and password through Host, drive their
 * telephony feature, and check the call states, directions and contacts that each side sees. Each
 * test unloads every device it loaded in a finally block, so a failed assertion does not leave a
 * device loaded for the next test. Conditions that depend on the other party are awaited through
 * Host.Until or CallIn rather than asserted at once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Device.NetSapiens;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Device.Features;
using UC.Common.Preferences;
using Xunit;

/// <summary>
/// xUnit runs test classes of the same collection one after another, so these tests never overlap
/// with other tests in the "server" collection.
/// </summary>
[Collection("server")]
public class DeviceCallTests
{
    [Fact]
    public async Task DeviceConnectsWithItsOwnerContactsAndRefreshesAnExpiredToken()
    {
        var device = await Host.Load("1004", "dave-pass");
        try
        {
            Assert.True(device.IsReady);
            Assert.Equal(("1004", "+12125551004", "Dave Brown"), (device.OwnerContactInt.Tel, device.OwnerContactExt.Tel, device.OwnerContactInt.Name));

            // The token is read before its stored expiry is set to a minute in the past. The test
            // then waits until a different token value is returned, and the device must still be
            // ready afterwards.
            var token = NetSapiensProvider.GetAccessToken("1004@uc.example", Servers.Url).Value;
            Preferences.Default.SetDateTime(Branding.NetSapiensConfigKey.ExpiresIn, DateTime.UtcNow.AddMinutes(-1), NetSapiensProvider.CreatePrefTag("1004@uc.example", Servers.Url));
            await Host.Until(() => NetSapiensProvider.GetAccessToken("1004@uc.example", Servers.Url).Value != token);
            Assert.True(device.IsReady);
        }
        finally { await device.Unload(); }
        // This line runs only when the body passed, because a thrown assertion skips past it after
        // the finally block. Unload must leave IsReady false.
        Assert.False(device.IsReady);
    }

    [Fact]
    public async Task PlacedCallAndFeatureCall()
    {
        var alice = await Host.Load("1001", "alice-pass");
        try
        {
            var call = await alice.Telephony().MakeCall(new PreparedNumber("5550100"), Host.Endpoint);
            // A call placed with MakeCall must come back already Proceeding and Outgoing, with
            // extension 1001 as the caller and the dialled digits as the called contact.
            Assert.Equal((CallState.Proceeding, CallDirection.Outgoing, "1001", "5550100"), (call.CallState, call.Direction, call.CallerContact.Tel, call.CalledContact.Tel));
            await alice.Telephony().Hangup(call);

            var feature = await alice.Telephony().FeatureCall(new PreparedNumber("*97"), Host.Endpoint);
            // A feature-code call comes back CallingOut instead. The CallIn predicate excludes the
            // returned object, so the test needs a second call to *97 to show up on the same
            // device.
            Assert.Equal((CallState.CallingOut, CallDirection.Outgoing), (feature.CallState, feature.Direction));
            await alice.CallIn(c => c.CalledContact?.Tel == "*97" && c != feature);
        }
        finally { await alice.Unload(); }
    }

    [Fact]
    public async Task IncomingCallRingsIsAnsweredHeldUnheldAndHungUp()
    {
        var alice = await Host.Load("1001", "alice-pass");
        var dave = await Host.Load("1004", "dave-pass");
        try
        {
            var outgoing = await alice.Telephony().MakeCall(new PreparedNumber("1004"), Host.Endpoint);
            var incoming = await dave.CallIn(c => c.CallState == CallState.Ringing);
            Assert.Equal((CallDirection.Incoming, "1001", "Alice Smith", "1004"), (incoming.Direction, incoming.CallerContact.Tel, incoming.CallerContact.Name, incoming.CalledContact.Tel));

            await dave.Telephony().Answer(incoming, Host.Endpoint);
            // Answering on Host.Endpoint must leave both sides AnsweredElsewhere rather than
            // Answered.
            await Host.Until(() => outgoing.CallState == CallState.AnsweredElsewhere && incoming.CallState == CallState.AnsweredElsewhere);

            await dave.Telephony().Hold(incoming);
            // Hold is checked on the holding side right after the await. The far side only has to
            // reach Answered eventually. Unhold must then swap both sides back.
            Assert.Equal(CallState.OnHold, incoming.CallState);
            await Host.Until(() => outgoing.CallState == CallState.Answered);
            await dave.Telephony().Unhold(incoming);
            Assert.Equal(CallState.Answered, incoming.CallState);
            await Host.Until(() => outgoing.CallState == CallState.AnsweredElsewhere);

            await alice.Telephony().Hangup(outgoing);
            // The side that hangs up must have an empty CallHub at once, while the other side's
            // hub is only awaited.
            Assert.Empty(alice.Telephony().CallHub.Calls);
            await Host.Until(() => !dave.Telephony().CallHub.Calls.Any());
        }
        finally { await alice.Unload(); await dave.Unload(); }
    }

    [Fact]
    public async Task DeflectAndBlindTransferHandTheCallerOn()
    {
        var alice = await Host.Load("1001", "alice-pass");
        var dave = await Host.Load("1004", "dave-pass");
        var carol = await Host.Load("1003", "carol-pass");
        try
        {
            var outgoing = await alice.Telephony().MakeCall(new PreparedNumber("1004"), Host.Endpoint);
            await dave.Telephony().Deflect(await dave.CallIn(c => c.CallState == CallState.Ringing), new PreparedNumber("1003"));
            var atCarol = await carol.CallIn(c => c.CallState == CallState.Ringing);
            // After the deflect, the deflecting device must drop the call, and the caller's own
            // call must show 1003 as the new called extension.
            await Host.Until(() => !dave.Telephony().CallHub.Calls.Any() && outgoing.CalledContact.Tel == "1003");

            await carol.Telephony().Answer(atCarol, Host.Endpoint);
            await Host.Until(() => atCarol.CallState == CallState.AnsweredElsewhere);
            await carol.Telephony().TransferBlind(atCarol, new PreparedNumber("1004"), Host.Endpoint);
            // A blind transfer keeps the original caller. Extension 1004 must ring with 1001 as
            // the caller, and the caller's call must then show 1004 as called.
            Assert.Equal("1001", (await dave.CallIn(c => c.CallState == CallState.Ringing)).CallerContact.Tel);
            await Host.Until(() => !carol.Telephony().CallHub.Calls.Any() && outgoing.CalledContact.Tel == "1004");
            await alice.Telephony().Hangup(outgoing);
        }
        finally { await alice.Unload(); await dave.Unload(); await carol.Unload(); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AttendedTransferJoinsTheHeldCallerWithTheConsultedParty(bool consultAnswered)
    {
        var alice = await Host.Load("1001", "alice-pass");
        var dave = await Host.Load("1004", "dave-pass");
        var carol = await Host.Load("1003", "carol-pass");
        try
        {
            var outgoing = await alice.Telephony().MakeCall(new PreparedNumber("1004"), Host.Endpoint);
            var held = await dave.CallIn(c => c.CallState == CallState.Ringing);
            await dave.Telephony().Answer(held, Host.Endpoint);
            await Host.Until(() => held.CallState == CallState.AnsweredElsewhere);
            await dave.Telephony().Hold(held);
            var consult = await dave.Telephony().MakeCall(new PreparedNumber("1003"), Host.Endpoint);
            // With consultAnswered false, the transfer is completed while the consultation call is
            // still unanswered. Both cases must end with the same outcome.
            if (consultAnswered)
            {
                await carol.Telephony().Answer(await carol.CallIn(c => c.CallState == CallState.Ringing), Host.Endpoint);
                await Host.Until(() => consult.CallState == CallState.AnsweredElsewhere);
            }

            await dave.Telephony().TransferComplete(held, consult);

            // In both cases the transferring device (1004) must be left with no calls, and the
            // caller's call must show 1003 as called. Extension 1003 must then get a call from
            // 1001.
            await Host.Until(() => !dave.Telephony().CallHub.Calls.Any() && outgoing.CalledContact.Tel == "1003");
            await carol.CallIn(c => c.CallerContact?.Tel == "1001");
            await alice.Telephony().Hangup(outgoing);
        }
        finally { await alice.Unload(); await dave.Unload(); await carol.Unload(); }
    }
}
