// Stand-in for the host's UC.Common framework: the device side (device base class and its load/keep-alive cycle, calls, call hub, contacts).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Device.Features;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Misc;

namespace UC.Common.Device
{
    public enum DeviceType { NetSapiens, Sip, Snapdragon, VideoSnapTo }

    public enum HookState { Connected, Disconnected, Error }

    public enum FeatureType { Telephony, CallHistory, Peer, Agent }

    /// <summary>A feature of a device (see FeatureType).</summary>
    public interface IFeature
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DeviceDescriptionAttribute : Attribute
    {
        public DeviceDescriptionAttribute(string name) => Name = name;

        public string Name { get; }
        public DeviceType DeviceType { get; set; }
        public string Author { get; set; }
        public string BrandingDescription { get; set; }
    }

    /// <summary>What the host hands a device to load it.</summary>
    public class DeviceLoadInfo
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string Host { get; set; }
    }

    public class KeepAliveState
    {
        /// <summary>What InnerLoad returned.</summary>
        public object InitialState { get; set; }
    }

    /// <summary>
    /// A device the host loads: Load runs InnerLoad, then KeepAliveProc at once and every KeepAliveInterval until Unload.
    /// A failing keep-alive round is logged and the next round tries again; rounds never overlap.
    /// </summary>
    public abstract class DeviceBase
    {
        private CancellationTokenSource _keepAlive;
        private Task _keepAliveLoop = Task.CompletedTask;

        protected DeviceBase(DeviceType deviceType) => DeviceType = deviceType;

        public DeviceType DeviceType { get; }

        public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(30);

        public bool IsReady { get; private set; }

        public HookState HookState { get; private set; } = HookState.Disconnected;

        /// <summary>Raised when ReadyState records a new IsReady/HookState.</summary>
        public event EventHandler ReadyStateChanged;

        public Contact OwnerContactInt { get; protected set; }

        public Contact OwnerContactExt { get; protected set; }

        public abstract IFeature GetFeature(FeatureType type);

        public Contact CreateContact(ContactInfo info) => new Contact(info);

        /// <summary>Loads the device and returns after the first keep-alive round.</summary>
        public async Task Load(DeviceLoadInfo info)
        {
            var keepAlive = new CancellationTokenSource();
            if (Interlocked.CompareExchange(ref _keepAlive, keepAlive, null) != null)
                throw new InvalidOperationException("The device is loaded");
            object state;
            try
            {
                state = await InnerLoad(info);
            }
            catch
            {
                Interlocked.CompareExchange(ref _keepAlive, null, keepAlive);
                throw;
            }
            var firstRound = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _keepAliveLoop = KeepAliveLoop(state, keepAlive.Token, firstRound);
            await firstRound.Task;
        }

        /// <summary>Stops the keep-alive rounds (waiting for a running one) and unloads the device.</summary>
        public async Task Unload()
        {
            var keepAlive = Interlocked.Exchange(ref _keepAlive, null);
            if (keepAlive == null)
                return;
            keepAlive.Cancel();
            await _keepAliveLoop;
            await InnerUnload(false);
        }

        protected abstract Task<object> InnerLoad(DeviceLoadInfo info);

        protected abstract Task InnerUnload(bool reset);

        protected abstract Task KeepAliveProc(KeepAliveState state);

        protected void ReadyState(bool ready, HookState hookState)
        {
            IsReady = ready;
            HookState = hookState;
            ReadyStateChanged.Raise(this, System.EventArgs.Empty);
        }

        private async Task KeepAliveLoop(object state, CancellationToken token, TaskCompletionSource firstRound)
        {
            if (!token.IsCancellationRequested)
                await KeepAliveRound(state);
            firstRound.SetResult();
            while (true)
            {
                try
                {
                    await Task.Delay(KeepAliveInterval, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                await KeepAliveRound(state);
            }
        }

        private async Task KeepAliveRound(object state)
        {
            try
            {
                await KeepAliveProc(new KeepAliveState { InitialState = state });
            }
            catch (Exception ex)
            {
                Logger.Error(LoggingConfiguration.RuleId.Extensions, DeviceType.ToString(), $"Keep-alive failed: {ex}");
            }
        }
    }

    public class CallUpdateInfo
    {
        public CallUpdateInfo(string hostId, CallState state)
        {
            HostId = hostId;
            State = state;
        }

        public string HostId { get; }
        public CallState State { get; }
        public Contact Caller { get; set; }
        public Contact Called { get; set; }
        public CallDirection? Direction { get; set; }
        /// <summary>An endpoint (AOR) now on the call.</summary>
        public string EndpointAdd { get; set; }
        /// <summary>An endpoint (AOR) no longer on the call.</summary>
        public string EndpointRemove { get; set; }
        /// <summary>The device's own data for the call.</summary>
        public object Data { get; set; }
    }

    public class Call
    {
        private readonly object _gate = new object();
        private readonly List<string> _aors = new List<string>();

        public Call(ITelephonyFeature parent, CallUpdateInfo info)
        {
            Parent = parent;
            HostId = info.HostId;
            Apply(info);
        }

        public ITelephonyFeature Parent { get; }

        public string HostId { get; }

        public CallState CallState { get; private set; }

        public CallDirection Direction { get; private set; }

        public Contact CallerContact { get; private set; }

        public Contact CalledContact { get; private set; }

        /// <summary>The endpoints (AORs) on the call.</summary>
        public IReadOnlyList<string> Aors
        {
            get { lock (_gate) return _aors.ToArray(); }
        }

        public virtual bool AnswerRequiresPrimary => false;

        /// <summary>What the user can do with the call in its state.</summary>
        public virtual CallAction Actions => CallState switch
        {
            CallState.Ringing when Direction == CallDirection.Incoming => CallAction.Answer | CallAction.Drop | CallAction.Transfer,
            CallState.Ringing or CallState.Proceeding or CallState.CallingOut => CallAction.Drop,
            CallState.Answered or CallState.AnsweredElsewhere or CallState.Connected =>
                CallAction.Drop | CallAction.Hold | CallAction.Transfer | CallAction.IndirectTransfer | CallAction.Park,
            CallState.OnHold => CallAction.Drop | CallAction.Unhold | CallAction.Transfer | CallAction.IndirectTransfer | CallAction.Park,
            _ => default
        };

        /// <summary>Takes the state, and the caller, called, direction and endpoint changes given.</summary>
        public virtual UpdateResult Update(CallUpdateInfo info) => new UpdateResult(Apply(info));

        private bool Apply(CallUpdateInfo info)
        {
            lock (_gate)
            {
                var changed = CallState != info.State;
                CallState = info.State;
                if (info.Caller != null)
                {
                    changed |= !SameContact(CallerContact, info.Caller);
                    CallerContact = info.Caller;
                }
                if (info.Called != null)
                {
                    changed |= !SameContact(CalledContact, info.Called);
                    CalledContact = info.Called;
                }
                if (info.Direction != null)
                {
                    changed |= Direction != info.Direction.Value;
                    Direction = info.Direction.Value;
                }
                if (!string.IsNullOrEmpty(info.EndpointAdd) && !_aors.Contains(info.EndpointAdd))
                {
                    _aors.Add(info.EndpointAdd);
                    changed = true;
                }
                if (!string.IsNullOrEmpty(info.EndpointRemove))
                    changed |= _aors.Remove(info.EndpointRemove);
                return changed;
            }
        }

        private static bool SameContact(Contact a, Contact b) => a?.Tel == b?.Tel && a?.Name == b?.Name;
    }

    public class CallChangedEventArgs : System.EventArgs
    {
        public CallChangedEventArgs(Call call, bool removed)
        {
            Call = call;
            Removed = removed;
        }

        public Call Call { get; }

        public bool Removed { get; }
    }

    /// <summary>The calls of a telephony feature by host id; CallChanged tells the host of each creation, update and removal.</summary>
    public class CallHub
    {
        private readonly Func<CallUpdateInfo, Call> _createCall;
        private readonly Dictionary<string, Call> _calls = new Dictionary<string, Call>();

        public CallHub(Func<CallUpdateInfo, Call> createCall) => _createCall = createCall;

        public event EventHandler<CallChangedEventArgs> CallChanged;

        public Call[] Calls
        {
            get { lock (_calls) return _calls.Values.ToArray(); }
        }

        public Call GetCallById(string hostId)
        {
            lock (_calls)
                return _calls.TryGetValue(hostId, out var call) ? call : null;
        }

        /// <summary>Creates the call of a new host id, else updates it.</summary>
        public Call UpdateCall(CallUpdateInfo info)
        {
            Call call;
            lock (_calls)
            {
                if (_calls.TryGetValue(info.HostId, out call))
                    call.Update(info);
                else
                    _calls[info.HostId] = call = _createCall(info);
            }
            CallChanged.Raise(this, new CallChangedEventArgs(call, false));
            return call;
        }

        public bool RemoveCallByHostId(string hostId)
        {
            Call call;
            lock (_calls)
            {
                if (!_calls.Remove(hostId, out call))
                    return false;
            }
            CallChanged.Raise(this, new CallChangedEventArgs(call, true));
            return true;
        }
    }

    public class CallCenter
    {
        public CallCenter(IAgentFeature parent, string id)
        {
            Parent = parent;
            Id = id;
        }

        public IAgentFeature Parent { get; }
        public string Id { get; }
        public string Name { get; protected set; }
        public string PhoneNumber { get; protected set; }
    }
}

namespace UC.Common.Contacts
{
    public class ContactInfo
    {
        public ContactInfo(string tel, string name = null)
        {
            Tel = tel;
            Name = name;
        }

        public string Tel { get; }
        public string Name { get; }
        public string LastName { get; set; }
        public InternalContactInfo InternalInfo { get; set; }

        public class InternalContactInfo
        {
            public string Email { get; set; }
            public string Department { get; set; }
            public string Location { get; set; }
        }
    }

    public class Contact
    {
        public Contact(ContactInfo info) => Info = info;

        public ContactInfo Info { get; }
        public string Tel => Info.Tel;
        public string DialString => Tel;
        public string Name => Info.Name;
    }
}
