/*
 * Places and controls calls and turns the server's socket call events into CallHub updates.
 * InnerMakeCallAsync registers a PendingCallInfo under a fresh call key before asking the REST
 * client to dial. HandleCallEvent completes that entry when an event carries the key as ByCallid,
 * and the caller times out after 5 seconds otherwise. Remove events are applied at once or, for
 * WebRTC-outgoing and locally answered calls, delayed 3 seconds through a scheduler keyed by
 * session and endpoint. Any later non-remove event with the same key cancels the delayed removal.
 * Each update stores a NetSapiensCall.StateObject, whose leg ids, user and domain the control
 * methods send back to the REST client.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Device.NetSapiens.Client;
using Device.NetSapiens.Client.DTO.Json;
using Device.NetSapiens.Client.SocketDTO;
using UC.Common;

namespace Device.NetSapiens
{
    using UC.Common.Contacts;
    using UC.Common.Core;
    using UC.Common.Device;
    using UC.Common.Extensions;
    using UC.Common.Logging;
    using UC.Common.Misc;
    using UC.Common.Utils;
    using UC.Common.Device.Features;

    public partial class NetSapiensDevice
    {
        /// <summary>
        /// One leg, originating or terminating, of a socket call event, copied into a common shape
        /// so HandleCallEvent can swap legs. The terminating leg never fills FromUri, FromUser,
        /// FromName or ReqUser.
        /// </summary>
        private class CallLegInfo
        {
            public string? CallInfo { get; set; }
            public string? CallId { get; set; }
            public string? Domain { get; set; }
            public string? FromUri { get; set; }
            public string? FromUser { get; set; }
            public string? FromName { get; set; }
            public string? LogiUri { get; set; }
            public string? ReqUser { get; set; }
            public string? ToUri { get; set; }
            public string? Uri { get; set; }
            public string? User { get; set; }
            public string? Match { get; set; }
        }

        private class TelephonyFeature : TelephonyFeature<NetSapiensDevice>, IDisposable
        {
            /// <summary>
            /// Outgoing calls waiting for their first socket event, keyed by the client call key
            /// sent with MakeCall, ignoring case.
            /// </summary>
            private readonly ConcurrentDictionary<string, PendingCallInfo> _pendingCreateCallIds
                = new ConcurrentDictionary<string, PendingCallInfo>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Holds delayed endpoint removals keyed "sessionId--endpoint"; Dispose stops it.
            /// </summary>
            private readonly Scheduler _scheduler = new Scheduler();
            /// <summary>
            /// Time and session of the last ringing or answered event, used to drop hold-start
            /// events for other sessions within 10 seconds.
            /// </summary>
            private DateTime _lastCall;
            private string _lastCallId;

            public override Call CreateCall(CallUpdateInfo info)
            {
                return new NetSapiensCall(this, info);
            }

            public TelephonyFeature(NetSapiensDevice device)
                : base(device)
            {
            }

            protected override Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string? origin = null)
            {
                return Device._apiDataLocked.ReaderLockForResult(async s =>
                {
                    var callKey = Guid.NewGuid().ToString(NetSapiensProvider.ClientCallKeyFormat);
                    var createCallInfo = new PendingCallInfo(destination.DialString, callKey);

                    // Registered before the REST call so an event arriving before MakeCall returns
                    // still finds the entry.
                    _pendingCreateCallIds[callKey] = createCallInfo;

                    try
                    {
                        await s!.RestClient!.MakeCall(s.Id, dialingEndpoint.Id, s.Domain, callKey, destination.DialString);
                        // Throws TimeoutException if no matching event arrives within 5000 ms.
                        return await createCallInfo.Task(5000);
                    }
                    finally
                    {
                        // Removed whether the wait succeeded, timed out or the REST call failed,
                        // so entries never pile up.
                        _pendingCreateCallIds.TryRemove(callKey, out _);
                    }
                });
            }

            public override Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                return Device._apiDataLocked.ReaderLockForResult(async s =>
                {
                    var callKey = Guid.NewGuid().ToString(NetSapiensProvider.ClientCallKeyFormat);
                    await s!.RestClient!.MakeCall(s.Id, dialingEndpoint.Id, s.Domain, callKey, destination.DialString);

                    // No waiting here: the call key itself becomes the call id in CallHub, in
                    // CallingOut state.
                    return CallHub.UpdateCall(new CallUpdateInfo(callKey, CallState.CallingOut)
                    {
                        Direction = CallDirection.Outgoing
                    });
                });
            }

            public override Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                throw new NotSupportedException();
            }

            protected override Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint)
            {
                var state = call.Cast<NetSapiensCall>().CurrentState;
                // Makes a later remove event for this call wait 3 seconds, so a transfer's remove
                // event can be cancelled by the events that follow it.
                state.DelayRemoveProcessing = true;// if we answer then we ignore delay remove from transfer

                // Answer, like Hangup, addresses the stored CallId leg, while hold and transfer
                // address OtherCallId.
                return Device._apiDataLocked.ReaderLock(s => s!.RestClient!.Answer(state.CallId, state.UserId, state.Domain));
            }

            public override Task Hangup(Call call)
            {
                var state = call.Cast<NetSapiensCall>().CurrentState;
                return Device._apiDataLocked.ReaderLockForResult(async s =>
                {
                    await s!.RestClient!.Hangup(state.CallId, state.UserId, state.Domain);

                    // The call leaves CallHub as soon as the hangup request succeeds, without
                    // waiting for the socket's remove event.
                    return CallHub.RemoveCallByHostId(call.HostId);
                });
            }

            public override Task Hold(Call call)
            {
                var state = call.Cast<NetSapiensCall>().CurrentState;
                return Device._apiDataLocked.ReaderLock(async s =>
                {
                    // The last argument is true for incoming calls; CallHub is set to OnHold right
                    // after the request succeeds.
                    await s!.RestClient!.Hold(state.OtherCallId, state.UserId, state.Domain, call.Direction == CallDirection.Incoming);
                    CallHub.UpdateCall(new CallUpdateInfo(call.HostId, CallState.OnHold));
                });
            }

            protected override Task InnerUnhold(Call call)
            {
                var state = call.Cast<NetSapiensCall>().CurrentState;
                return Device._apiDataLocked.ReaderLock(async s =>
                {
                    await s!.RestClient!.Unhold(state.OtherCallId, state.UserId, state.Domain);
                    CallHub.UpdateCall(new CallUpdateInfo(call.HostId, CallState.Answered));
                });
            }

            public override Task Deflect(Call call, PreparedNumber destination)
            {
                var state = call.Cast<NetSapiensCall>().CurrentState;
                // Deflect and TransferBlind send the same blind-transfer request for the other leg
                // to the dial string.
                return Device._apiDataLocked.ReaderLock(s => s!.RestClient!.TransferBlind(state.OtherCallId, state.UserId, state.Domain, destination.DialString));
            }

            public override Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                var state = call.Cast<NetSapiensCall>().CurrentState;
                return Device._apiDataLocked.ReaderLock(s => s!.RestClient!.TransferBlind(state.OtherCallId, state.UserId, state.Domain, destination.DialString));
            }

            public override Task TransferComplete(Call heldcall, Call consultcall)
            {
                var callState = heldcall.Cast<NetSapiensCall>().CurrentState;
                var destination = consultcall.Cast<NetSapiensCall>().CurrentState;

                return Device._apiDataLocked.ReaderLock(async s =>
                {
                    // A consult call answered elsewhere is bridged by hanging up the consult leg,
                    // waiting 500 ms, unholding the held call, waiting 500 ms, then
                    // blind-transferring the held call to the consult call's number. The dial
                    // string is read before the hangup.
                    if (consultcall.CallState == CallState.AnsweredElsewhere)
                    {
                        // we are conferencing with an established call
                        // We are simulating this using transfer of held call to consult. 

                        var dialstring = consultcall.CalledContact.DialString;
                        await s!.RestClient!.Hangup(destination.CallId, destination.UserId, callState.Domain);

                        // NetSapiens will delay on the transfer call (as it waits for the transfer request to expire) so wait
                        await Task.Delay(500);

                        await InnerUnhold(heldcall);

                        // let the unhold be applied
                        await Task.Delay(500);

                        await s.RestClient.TransferBlind(callState.CallId, callState.UserId, callState.Domain, dialstring!);
                    }
                    else
                    {
                        // Otherwise an attended transfer joins the held call's leg and host to the
                        // consult call's session.
                        await s!.RestClient!.TransferComplete(callState.CallId, callState.HostName, destination.SessionId, callState.UserId, callState.Domain);
                    }
                });
            }

            public override Task Conference(Call heldcall, Call call)
            {
                throw new NotSupportedException();
            }

            public void HandleCallEvent(CallDto call)
            {
                var origInfo = new CallLegInfo
                {
                    CallInfo = call.OrigCallInfo,
                    CallId = call.OrigCallid,
                    Domain = call.OrigDomain,
                    FromUri = call.OrigFromUri,
                    FromUser = call.OrigFromUser, 
                    FromName = call.OrigFromName,
                    LogiUri = call.OrigLogiUri,
                    ReqUser = call.OrigReqUser,
                    ToUri = call.OrigToUri,
                    User = call.OrigUser,
                    Match = call.OrigMatch
                };

                var termInfo = new CallLegInfo
                {
                    CallInfo = call.TermCallInfo,
                    CallId = call.TermCallid,
                    Domain = call.TermDomain,
                    LogiUri = call.TermLogiUri,
                    ToUri = call.TermToUri,
                    User = call.TermUser,
                    Uri = call.TermUri,
                    Match = call.TermMatch
                };

                // Events whose originating FromUri is the WebRTC-incoming constant are calls this
                // client placed; their legs start swapped.
                var isOutgoing = string.Equals(origInfo.FromUri, NetSapiensProvider.CallTypeWebRtcIncoming, StringComparison.OrdinalIgnoreCase);
                var isReversed = isOutgoing;

                // Only events where one leg is the owner's internal number with session type are
                // kept. A matching terminating leg forces the swap, and an event where neither leg
                // matches is dropped.
                if (!(origInfo.User == Device.OwnerContactInt.Tel && call.OrigType == NetSapiensProvider.CallTypeSession)) // it's out source caller id
                {
                    if (termInfo.User == Device.OwnerContactInt.Tel && call.TermType == NetSapiensProvider.CallTypeSession) // its new source caller id
                    {
                        isReversed = true;
                    }
                    else
                    {
                        return;
                    }
                }

                // reverse values to aid logic
                var outCallInfo = isReversed ? termInfo : origInfo;
                var inCallInfo = isReversed ? origInfo : termInfo;

                if (outCallInfo?.Uri == NetSapiensProvider.CallInfoPark)
                {
                    // ignore all park updates as our user is not involved
                    return;
                }

                var callid = call.SessionId;
                // Only the number part of the ANI is used; the second tuple element is ignored
                // here.
                var ani = ExtractDomainFromAni(call.Ani);

                var callerId = ani.Item1;

                // One leading character is dropped when Dnis starts with the dial prefix.
                var dnis = call.Dnis.StartsWith(NetSapiensProvider.DialPrefix) ? call.Dnis.Substring(1) : call.Dnis;

                var direction = isReversed ? CallDirection.Incoming : CallDirection.Outgoing;

                var callAction = outCallInfo.CallInfo.ToLower();

                // A Dnis equal to the bare prefix means the number is missing, so the call is
                // treated as incoming, the caller is taken from TermId and the called party from
                // the originating user.
                if (call.Dnis == NetSapiensProvider.DialPrefix)
                {
                    // NetSapiens only sends ani where domain name is included...
                    direction = CallDirection.Incoming;
                    callerId = call.TermId;
                    dnis = call.OrigUser;
                }

                var endpoint = outCallInfo.Match;
                // When Match is not a SIP URI but ToUri is, the endpoint comes from FromUri,
                // falling back to Uri.
                if (!endpoint.StartsWith(NetSapiensProvider.SipPrefix) && outCallInfo.ToUri.StartsWith(NetSapiensProvider.SipPrefix))
                {
                    endpoint = outCallInfo.FromUri ?? outCallInfo.Uri;
                }

                // Looked up now and captured by the delayed removal, so that removal acts on this
                // call object even if the hub changes later.
                var existingCall = (NetSapiensCall?)CallHub.GetCallById(callid);
                var scheduleKey = $"{callid}--" + endpoint;

                if (call.Remove == "YES")
                {
                    // Delayed removals can be cancelled by the next non-remove event for the same
                    // session and endpoint.
                    if (isOutgoing || existingCall?.CurrentState?.DelayRemoveProcessing == true)
                    {
                        _scheduler.ScheduleAction(scheduleKey, TimeSpan.FromSeconds(3), () => RemoveEndpoint(existingCall, endpoint));
                        return;
                    }

                    RemoveEndpoint(existingCall, endpoint);
                    return;
                }

                // remove the action to avoid delayed remove event processing
                _scheduler.UnscheduleAction(scheduleKey);
                // Removed on the first matching non-remove event, so a pending outgoing call is
                // completed at most once.
                _pendingCreateCallIds.TryRemove(call.ByCallid, out var outgoingPendingCallInfo);

                // Outgoing WebRTC calls restore Outgoing direction and report the owner's leg user
                // as caller. Progressing is shown as ringing, and the number originally dialed
                // replaces Dnis.
                if (isOutgoing)
                {
                    // reverse directions back
                    direction = CallDirection.Outgoing;
                    callerId = outCallInfo.User;

                    if (callAction == NetSapiensProvider.CallActionProgressing)
                        callAction = NetSapiensProvider.CallActionRinging;

                    if (outgoingPendingCallInfo != null)
                        dnis = outgoingPendingCallInfo.Number;
                }

                // Calls to the owner's external number, bare or with the plus prefix, are shown as
                // calls to the internal number.
                if (dnis == Device.OwnerContactExt.DialString || NetSapiensProvider.E164PlusPrefix + dnis == Device.OwnerContactExt.Tel)
                {
                    dnis = Device.OwnerContactInt.Tel;
                }

                // An incoming caller id equal to the called number gives no information, so the
                // far leg's ReqUser is used.
                if (direction == CallDirection.Incoming && callerId == dnis)
                {
                    callerId = inCallInfo.ReqUser;
                }

                if (direction == CallDirection.Outgoing && callerId == Device.OwnerContactExt.DialString)
                {
                    callerId = Device.OwnerContactInt.Tel;
                }

                // An outgoing caller id equal to the owner leg's FromUser is replaced by that
                // leg's user.
                if (direction == CallDirection.Outgoing && callerId == outCallInfo.FromUser)
                {
                    callerId = outCallInfo.User;
                }

                var state = CallState.None;
                // The far leg's display name is used only when the caller id is that leg's
                // FromUser; otherwise the anonymous name is shown.
                var callerIdName = callerId == inCallInfo.FromUser ? inCallInfo.FromName : NetSapiensProvider.AnonymousCallerIdName;

                var caller = Device.CreateContact(new ContactInfo(callerId, callerIdName));
                var called = Device.CreateContact(new ContactInfo(dnis));

                // Unlisted call actions fall through with CallState.None. Ringing and answered
                // events record the time and session that the hold-start filter compares against.
                switch (callAction)
                {
                    case NetSapiensProvider.CallActionRinging:
                        state = CallState.Ringing;

                        _lastCall = DateTime.Now;
                        _lastCallId = callid;

                        break;
                    case NetSapiensProvider.CallActionProgressing:
                        state = CallState.Proceeding;

                        // A progressing event from the always-active number is shown as the
                        // owner's own phone ringing.
                        if (callerId.Equals(NetSapiensProvider.NumberActiveAlways, StringComparison.OrdinalIgnoreCase))
                        {
                            state = CallState.Ringing;
                            caller = Device.OwnerContactInt;
                        }

                        break;
                    case NetSapiensProvider.CallActionAnswered:
                        state = CallState.AnsweredElsewhere;

                        _lastCall = DateTime.Now;
                        _lastCallId = callid;

                        // Answering a call coming back from park counts as answered here rather
                        // than elsewhere.
                        if (termInfo.ToUri.Equals(NetSapiensProvider.CallInfoPark, StringComparison.OrdinalIgnoreCase))
                        {
                            state = CallState.Answered;
                        }

                        break;
                    case NetSapiensProvider.CallActionHoldStart:
                        // Ringing on session A at t0, then hold start for B at t0+4 s, is dropped.
                        // At t0+12 s, or for session A itself, it becomes Answered.
                        if ((DateTime.Now - _lastCall).TotalSeconds < 10
                            && _lastCallId != callid)
                        {
                            // ignore as ringings are multiplied up
                            return;
                        }

                        state = CallState.Answered;

                        break;
                    case NetSapiensProvider.CallActionDisconnected:
                        // disconnect events tell us we no longer own the call, so ignore this event
                        return;
                }

                // Each update adds the endpoint and replaces the StateObject that the control
                // methods later read.
                var updatedCall = CallHub.UpdateCall(new CallUpdateInfo(callid, state)
                {
                    Caller = caller,
                    Called = called,
                    Direction = direction,
                    EndpointAdd = endpoint,
                    Data = new NetSapiensCall.StateObject
                    {
                        CallId = outCallInfo.CallId,
                        OtherCallId = inCallInfo?.CallId,
                        UserId = outCallInfo.User,
                        Domain = outCallInfo.Domain,
                        HostName = call.Hostname,
                        SessionId = call.SessionId,
                    }
                });

                // Completes the InnerMakeCallAsync waiting on this call key.
                if (outgoingPendingCallInfo != null)
                {
                    outgoingPendingCallInfo.SetCall(updatedCall);
                }
            }

            private void RemoveEndpoint(NetSapiensCall? call, string endpoint)
            {
                if (call == null)
                {
                    return;
                }

                // The endpoint is removed first; the call itself goes only when no AORs remain on
                // it.
                CallHub.UpdateCall(new CallUpdateInfo(call.HostId, call.CallState)
                {
                    EndpointRemove = endpoint
                });

                if (!call.Aors.Any())
                {
                    CallHub.RemoveCallByHostId(call.HostId);
                }
            }

            /// <summary>
            /// Suffixes are checked in order and the first match wins. The SipSuffix case strips
            /// its full length, the TelSuffix and SipSuffix2 cases strip one character and the
            /// SipSuffix3 case strips two. The park ANI maps to the no-name constant, and any other
            /// ANI is returned unchanged.
            /// </summary>
            private (string, string) ExtractDomainFromAni(string ani)
            {
                if (ani == NetSapiensProvider.ParkCallActionAni)
                {
                    return (NetSapiensProvider.NumberNoName, NetSapiensProvider.NumberNoName);
                }
                else if (ani.EndsWith(NetSapiensProvider.SipSuffix))
                {
                    return (ani.Substring(0, ani.Length - NetSapiensProvider.SipSuffix.Length), NetSapiensProvider.AnonymousCallerIdName);
                }
                else if (ani.EndsWith(NetSapiensProvider.TelSuffix))
                {
                    return (ani.Substring(0, ani.Length - 1), NetSapiensProvider.NumberTelUri);
                }
                else if (ani.EndsWith(NetSapiensProvider.SipSuffix2))
                {
                    return (ani.Substring(0, ani.Length - 1), NetSapiensProvider.NumberTelUri);
                }
                else if (ani.EndsWith(NetSapiensProvider.SipSuffix3))
                {
                    return (ani.Substring(0, ani.Length - 2), NetSapiensProvider.NumberSipUri);
                }

                return (ani, NetSapiensProvider.NumberNoName);
            }

            public void Dispose()
            {
                _scheduler?.Dispose();
            }

            /// <summary>
            /// Awaits the first socket event for an outgoing call. Continuations run
            /// asynchronously, so SetCall from the socket handler doesn't run the waiting caller
            /// inline, and a second SetCall is ignored.
            /// </summary>
            private class PendingCallInfo
            {
                private readonly string _number;
                private readonly string _callKey;
                private readonly TaskCompletionSource<Call> _tcs = new TaskCompletionSource<Call>(TaskCreationOptions.RunContinuationsAsynchronously);

                public PendingCallInfo(string number, string callKey)
                {
                    _number = number;
                    _callKey = callKey;
                }

                public string Number => _number;

                public string CallKey => _callKey;

                public void SetCall(Call call)
                {
                    _tcs.TrySetResult(call);
                }

                /// <summary>
                /// Returns a task that when awaited throws a timeout exception if the specified timeout is reached
                /// </summary>
                /// <param name="timeout">How long to wait in milliseconds</param>
                /// <returns></returns>
                public async Task<Call> Task(int timeout = 5000)
                {
                    var timeoutTask = System.Threading.Tasks.Task.Delay(timeout);
                    // The delay is not cancelled when the call arrives first; it simply finishes
                    // unobserved.
                    var task = await System.Threading.Tasks.Task.WhenAny(_tcs.Task, timeoutTask);
                    if (task == timeoutTask)
                    {
                        throw new TimeoutException(string.Format(Galnotec.TimeoutExceptionPattern, CallKey, timeout));
                    }

                    // Reached only when the completion task won, so this returns its call without
                    // further waiting.
                    return await _tcs.Task;
                }
            }
        }
    }
}
