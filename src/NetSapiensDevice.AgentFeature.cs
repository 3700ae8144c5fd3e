/*
 * Tracks which call queues the signed-in subscriber's devices belong to and logs those devices in
 * and out of a queue. Monitor runs under the read lock on the shared API data and reads the
 * granular-login setting. It caches the matching queues and fills a map from queue name to device
 * AORs. FetchCallCenters serves the cached queues without a server call. Join and Unjoin need that
 * map to hold the queue, push one agent-state update per device, then call RequestGetCallQueueInfo
 * to raise a logged-in event per queue. Users whose subscriber scope isn't call center get no
 * queues and no events.
 */
namespace Device.NetSapiens
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Device.NetSapiens.Client.DTO.Json;
    using UC.Common.Core;
    using UC.Common.Device;
    using UC.Common.Device.Features;
    using UC.Common.EventArgs;
    using UC.Common.Extensions;
    using UC.Common.Logging;
    using UC.Common.Misc;

    public partial class NetSapiensDevice
    {
        private class AgentFeature : AgentFeature<NetSapiensDevice>
        {
            private const string AvailableStatus = "oos";
            /// <summary>
            /// Only the config entry with exactly this name is consulted; its value decides whether
            /// agent updates target one queue or all of them.
            /// </summary>
            private const string DeviceRequiredForLoginConfigName = "PORTAL_CALL_QUEUE_GRANULAR_LOGIN";

            /// <summary>
            /// Stays null until Monitor has run for a call-center user; each Monitor run replaces
            /// it with a fresh array.
            /// </summary>
            private CallQueueDto[] _queues = null!;
            private bool _deviceRequiredForLogin;
            /// <summary>
            /// Maps queue name, ignoring case, to the AORs of the subscriber's devices in that
            /// queue. Monitor only ever adds to it, so devices found in earlier runs stay listed.
            /// </summary>
            private readonly Dictionary<string, HashSet<string>> _devicesInQueue = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            public AgentFeature(NetSapiensDevice device) : base(device)
            {
            }

            public Task Monitor()
            {
                Logger.Trace();

                return Device._apiDataLocked.ReaderLock(async s =>
                {
                    if (!s!.IsCallCenterUser)
                    {
                        return;
                    }

                    var config = await s.RestClient!.ReadUiConfig(s.Id, DeviceRequiredForLoginConfigName);
                    // A missing entry yields false; only a value of YES in any case turns granular
                    // login on.
                    _deviceRequiredForLogin = config.FirstOrDefault(o => o.ConfigName == DeviceRequiredForLoginConfigName)?.ConfigValue.Equals("YES", StringComparison.OrdinalIgnoreCase) ?? false;

                    var queues = new List<CallQueueDto>();
                    var allQueues = await s.RestClient.GetCallQueue();

                    // Each device is queried on its own, and a failure for one device is swallowed
                    // so the remaining devices are still scanned.
                    foreach (var device in s.Devices.ToEnumerableWithNullCheck())
                    {
                        // remove any non-queue device
                        try
                        {
                            var agentQueues = await s.RestClient.ReadAgent(null, device.Aor);

                            // Entries whose EntryDevice is "call-queue" are skipped. A null
                            // EntryDevice gives null, which is not true, so such entries are kept.
                            var agentDeviceIdentifiers = agentQueues
                                .ToEnumerableWithNullCheck()
                                .Where(o => o.EntryDevice?.Equals("call-queue") != true)
                                .Select(o => o.QueueList)
                                .ToSet();

                            Logger.Debug($"{device.Aor}: agentDeviceIdentifiers {agentDeviceIdentifiers.Count} queues {allQueues.Length}");

                            // A queue shared by two devices is added once per device, and each
                            // device's AOR is added to that queue's set.
                            foreach (var q in allQueues.Where(o => agentDeviceIdentifiers.Contains(o.QueueName)))
                            {
                                queues.Add(q);
                                _devicesInQueue.GetOrAdd(q.QueueName!, () => new HashSet<string>()).Add(device.Aor!);
                            }
                        }
                        catch
                        { }
                    }

                    // Collapses the per-device repeats to one queue per name.
                    _queues = queues.Dedup(o => o.QueueName).ToArray();
                });
            }

            public Task RequestGetCallQueueInfo()
            {
                return Device._apiDataLocked.ReaderLock(async s =>
                {
                    if (!s!.IsCallCenterUser)
                    {
                        return;
                    }

                    // Queue name to logged-in flag, aggregated over all devices. Unlike Monitor, a
                    // failing ReadAgent call here is not caught and ends the whole refresh.
                    var statesPerQueue = new Dictionary<string, bool>();

                    foreach(var device in s.Devices.ToEnumerableWithNullCheck())
                    {
                        var agentQueues = await s.RestClient!.ReadAgent(null, device.Aor);
                        foreach(var agentQueue in agentQueues.ToEnumerableWithNullCheck().Where(o => o.EntryDevice?.Equals("call-queue") != true))
                        {
                            var entryOption = agentQueue.EntryOption.ToStringEmptyIfNull();
                            // A device counts as logged in when its entry option is the provider's
                            // yes value or "pause".
                            var state = entryOption.Equals(NetSapiensProvider.EntryOptionYes, StringComparison.OrdinalIgnoreCase) || entryOption.Equals("pause", StringComparison.OrdinalIgnoreCase);

                            // Once a queue is true it stays true. Device A "no" and device B "yes"
                            // give true, and so does the reverse order, so one logged-in device
                            // marks the queue logged in.
                            if (!statesPerQueue.TryGetValue(agentQueue.QueueList, out var currentState) || !currentState)
                            {
                                statesPerQueue[agentQueue.QueueList] = state;
                            }
                        }
                    }

                    foreach (var kvp in statesPerQueue)
                    {
                        // One event per queue, carrying only the LoggedIn flag under the queue
                        // name as key.
                        var args = new CallCenterInfoEventArgs(kvp.Key, Bundle.FromDictionary(new Dictionary<string, object?> { { CallCenterInfoKeys.LoggedIn, kvp.Value } }));
                        RaiseCallCenterInfo(args);
                    }
                });
            }

            public override Task<CallCenter[]> FetchCallCenters()
            {
                return Task.FromResult(_queues.ToEnumerableWithNullCheck().Select(q => new NetSapiensCallCenter(this, q)).Cast<CallCenter>().ToArray());
            }

            /// <summary>
            /// Completes at once without contacting the server.
            /// </summary>
            public override Task ChangeState(AgentStatePair agentState)
            {
                return Task.CompletedTask;
            }

            public override async Task Join(CallCenter callCenter)
            {
                await Device._apiDataLocked.ReaderLock(async s =>
                {
                    // The indexer throws KeyNotFoundException if Monitor never recorded a device
                    // for this queue.
                    var devices = _devicesInQueue[callCenter.Id];
                    // With granular login the update is scoped to this queue and uses the load
                    // username as entry action; otherwise the queue is null and the always-active
                    // constant is sent.
                    var queue = _deviceRequiredForLogin ? callCenter.Id : null;
                    var entryAction = _deviceRequiredForLogin ? s!.LoadInfo.Username : NetSapiensProvider.NumberActiveAlways;

                    // All device updates run concurrently. If any fails, the awaited WhenAll
                    // faults and the state refresh below is skipped.
                    await Task.WhenAll(devices.Select(o => s!.RestClient!.UpdateAgentState(o, entryAction, NetSapiensProvider.EntryOptionYes, queue)));
                });

                // Runs after the first read lock is released and re-reads every queue's state so
                // listeners see the new login flags.
                await RequestGetCallQueueInfo();
            }

            public override async Task Unjoin(CallCenter callCenter)
            {
                await Device._apiDataLocked.ReaderLock(async s =>
                {
                    var devices = _devicesInQueue[callCenter.Id];

                    var queue = _deviceRequiredForLogin ? callCenter.Id : null;
                    var entryAction = _deviceRequiredForLogin ? s!.LoadInfo.Username : NetSapiensProvider.NumberActiveAlways;

                    // Same targeting as Join, but with the provider's "no" entry option to log the
                    // devices out.
                    await Task.WhenAll(devices.Select(o => s!.RestClient!.UpdateAgentState(o, entryAction, NetSapiensProvider.EntryOptionNo, queue)));
                });

                await RequestGetCallQueueInfo();
            }

            public override Task RequestAssistance()
            {
                return Task.CompletedTask;
            }

            public override Task SetOutgoingNumber(OutgoingNumber outgoingNumber)
            {
                return Task.CompletedTask;
            }

            public override Task SetDefaultOutgoingNumber()
            {
                return Task.CompletedTask;
            }

            protected override Task InnerMonitor(CallCenter callCenter)
            {
                return Task.CompletedTask;
            }

            protected override Task InnerUnmonitor(CallCenter callCenter)
            {
                return Task.CompletedTask;
            }
        }
    }
}
