/*
 * Wraps a telephony call and keeps a per-call state object taken from each update's data,
 * alongside the base call behaviour. The constructor sets that state from the initial update, and
 * Update replaces it only when new data yields a state. Actions starts from the base call's
 * allowed actions and clears some flags depending on the call's addresses and hold state.
 */
using System.Linq;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Extensions;
using UC.Common.Misc;

namespace Device.NetSapiens
{
    public class NetSapiensCall : Call
    {
        /// <summary>
        /// Identifiers and flags read from the call's update data through Cast.
        /// </summary>
        public class StateObject
        {
            public string SessionId { get; set; }

            public string UserId { get; set; }

            public string CallId { get; set; }

            public string OtherCallId { get; set; }

            public string HostName { get; set; }

            public string Domain { get; set; }

            public bool DelayRemoveProcessing { get; set; }
        }

        public override bool AnswerRequiresPrimary => true;

        protected internal NetSapiensCall(ITelephonyFeature parent, CallUpdateInfo info) : base(parent, info)
        {
            CurrentState = info.Data.Cast<StateObject>();
        }

        public StateObject CurrentState { get; private set; }

        public override CallAction Actions
        {
            get
            {
                CallAction actions = base.Actions;

                // If any address of record contains "AUTO_EXT", dropping and both kinds of
                // transfer are removed.
                if (Aors.Any(s => s.Contains("AUTO_EXT")))
                {
                    actions &= ~CallAction.Drop;
                    actions &= ~CallAction.Transfer;
                    actions &= ~CallAction.IndirectTransfer;
                }

                // For example, a call on hold loses Hold but keeps Unhold, and a connected call
                // loses Unhold.
                if (CallState == CallState.OnHold)
                {
                    actions &= ~CallAction.Hold;
                }

                if (CallState == CallState.Connected)
                {
                    actions &= ~CallAction.Unhold;
                }

                // Park and OpenPark are cleared in every state.
                actions &= ~CallAction.OpenPark;
                actions &= ~CallAction.Park;

                return actions;
            }
        }

        public override UpdateResult Update(CallUpdateInfo info)
        {
            UpdateResult result = base.Update(info);

            StateObject state = info.Data.Cast<StateObject>();

            // A null result keeps the previous state, so updates without state data don't erase
            // it.
            if (state != null)
            {
                CurrentState = state;
            }

            return result;
        }
    }
}
