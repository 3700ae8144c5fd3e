// Stand-in for the host's UC.Common framework: device features (telephony, call history, peers, call-centre agent) and their event args.
using System;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.EventArgs;
using UC.Common.Extensions;

namespace UC.Common.Device.Features
{
    /// <summary>A number ready to dial.</summary>
    public class PreparedNumber
    {
        public PreparedNumber(string dialString) => DialString = dialString;

        public string DialString { get; }
    }

    /// <summary>The endpoint (device) a call is placed from or answered on.</summary>
    public class DialingEndpoint
    {
        public DialingEndpoint(string id) => Id = id;

        public string Id { get; }
    }

    public interface ITelephonyFeature : IFeature
    {
        CallHub CallHub { get; }

        Task<Call> MakeCall(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);

        Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);

        Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);

        Task Answer(Call call, DialingEndpoint dialingEndpoint);

        Task Hangup(Call call);

        Task Hold(Call call);

        Task Unhold(Call call);

        Task Deflect(Call call, PreparedNumber destination);

        Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);

        Task TransferComplete(Call heldCall, Call consultCall);

        Task Conference(Call heldCall, Call call);
    }

    /// <summary>Telephony of a device: its calls are kept in CallHub, created through CreateCall.</summary>
    public abstract class TelephonyFeature<T> : ITelephonyFeature where T : DeviceBase
    {
        protected TelephonyFeature(T device)
        {
            Device = device;
            CallHub = new CallHub(CreateCall);
        }

        public T Device { get; }

        public CallHub CallHub { get; }

        public abstract Call CreateCall(CallUpdateInfo info);

        public Task<Call> MakeCall(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null) =>
            InnerMakeCallAsync(destination, dialingEndpoint, origin);

        public Task Answer(Call call, DialingEndpoint dialingEndpoint) => InnerAnswer(call, dialingEndpoint);

        public Task Unhold(Call call) => InnerUnhold(call);

        public abstract Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);

        public abstract Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);

        public abstract Task Hangup(Call call);

        public abstract Task Hold(Call call);

        public abstract Task Deflect(Call call, PreparedNumber destination);

        public abstract Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);

        public abstract Task TransferComplete(Call heldCall, Call consultCall);

        public abstract Task Conference(Call heldCall, Call call);

        protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);

        protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);

        protected abstract Task InnerUnhold(Call call);
    }

    public abstract class CallHistoryFeature<T> : IFeature where T : DeviceBase
    {
        protected CallHistoryFeature(T device) => Device = device;

        public T Device { get; }

        public abstract Task<CallHistoryItem[]> FetchCallHistory();
    }

    public class CallHistoryItem
    {
        public CallHistoryItem(string id) => Id = id;

        public string Id { get; }
        public DateTime StartTimeUtc { get; set; }
        public TimeSpan Duration { get; set; }
        public CallDirection Direction { get; set; }
        public Contact CallerContact { get; set; }
        public Contact CalledContact { get; set; }
        public bool IsAnswered { get; set; }
    }

    public enum MonitorResult { Success, Failure }

    /// <summary>The directory of a device: the people the user can see and call.</summary>
    public abstract class PeerFeature<T> : IFeature, IDisposable where T : DeviceBase
    {
        protected PeerFeature(T device) => Device = device;

        public T Device { get; }

        public abstract Task<Peer> FetchPeerById(string id);

        public abstract Task<Peer[]> FetchPeers();

        protected abstract Task<MonitorResult> InnerMonitorPeer(Peer peer);

        protected abstract Task InnerUnmonitorPeer(Peer peer);

        public virtual void Dispose()
        {
        }
    }

    public class Peer
    {
        public Peer(IFeature parent, string id, Contact contact, string email, string imAddress)
        {
            Parent = parent;
            Id = id;
            Contact = contact;
            Email = email;
            ImAddress = imAddress;
        }

        public IFeature Parent { get; }
        public string Id { get; }
        public Contact Contact { get; }
        public string Email { get; }
        public string ImAddress { get; }
    }

    public class AgentStatePair
    {
        public AgentStatePair(string state, string reason)
        {
            State = state;
            Reason = reason;
        }

        public string State { get; }
        public string Reason { get; }
    }

    public class OutgoingNumber
    {
        public OutgoingNumber(string number) => Number = number;

        public string Number { get; }
    }

    /// <summary>Keys of the CallCenterInfoEventArgs bundle.</summary>
    public static class CallCenterInfoKeys
    {
        /// <summary>bool: the agent is logged in to the queue.</summary>
        public const string LoggedIn = "LoggedIn";
    }

    public interface IAgentFeature : IFeature
    {
        Task<CallCenter[]> FetchCallCenters();

        Task ChangeState(AgentStatePair agentState);

        Task Join(CallCenter callCenter);

        Task Unjoin(CallCenter callCenter);

        Task RequestAssistance();

        Task SetOutgoingNumber(OutgoingNumber outgoingNumber);

        Task SetDefaultOutgoingNumber();

        /// <summary>The agent's state in a call centre (queue).</summary>
        event EventHandler<CallCenterInfoEventArgs> CallCenterInfo;
    }

    /// <summary>The call-centre agent of a device.</summary>
    public abstract class AgentFeature<T> : IAgentFeature where T : DeviceBase
    {
        protected AgentFeature(T device) => Device = device;

        public T Device { get; }

        public event EventHandler<CallCenterInfoEventArgs> CallCenterInfo;

        public abstract Task<CallCenter[]> FetchCallCenters();

        public abstract Task ChangeState(AgentStatePair agentState);

        public abstract Task Join(CallCenter callCenter);

        public abstract Task Unjoin(CallCenter callCenter);

        public abstract Task RequestAssistance();

        public abstract Task SetOutgoingNumber(OutgoingNumber outgoingNumber);

        public abstract Task SetDefaultOutgoingNumber();

        protected abstract Task InnerMonitor(CallCenter callCenter);

        protected abstract Task InnerUnmonitor(CallCenter callCenter);

        protected void RaiseCallCenterInfo(CallCenterInfoEventArgs args) => CallCenterInfo.Raise(this, args);
    }
}

namespace UC.Common.EventArgs
{
    using UC.Common.Misc;

    public class CallCenterInfoEventArgs : System.EventArgs
    {
        public CallCenterInfoEventArgs(string id, Bundle info)
        {
            Id = id;
            Info = info;
        }

        /// <summary>The call centre (queue) id.</summary>
        public string Id { get; }

        /// <summary>Values by CallCenterInfoKeys.</summary>
        public Bundle Info { get; }
    }
}
