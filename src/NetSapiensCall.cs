using System.Linq;

using Common = UC.Common;
using UCDevice = UC.Common.Device;
using UCExtensions = UC.Common.Extensions;
using uc = UC.Common.Device.Features;
using UCMisc = UC.Common.Misc;

namespace Device.NetSapiens
{
    public class NetSapiensCall : UCDevice.Call
    {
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

        private StateObject m_CurrentState;

        public override bool AnswerRequiresPrimary => true;

        protected internal NetSapiensCall(uc.ITelephonyFeature parent, UCDevice.CallUpdateInfo info) : base(parent, info)
        {
            CurrentState = UCExtensions.ObjectExtensions.Cast<StateObject>(info.Data);
        }

        public StateObject CurrentState
        {
            get
            {
                return m_CurrentState;
            }
            private set
            {
                m_CurrentState = value;
            }
        }

        public override Common.CallAction Actions
        {
            get
            {
                Common.CallAction actions = base.Actions;

                if (Aors.Any(s => s.Contains("AUTO_EXT")))
                {
                    actions &= ~Common.CallAction.Drop;
                    actions &= ~Common.CallAction.Transfer;
                    actions &= ~Common.CallAction.IndirectTransfer;
                }

                if (CallState == Common.CallState.OnHold)
                {
                    actions &= ~Common.CallAction.Hold;
                }

                if (CallState == Common.CallState.Connected)
                {
                    actions &= ~Common.CallAction.Unhold;
                }

                actions &= ~Common.CallAction.OpenPark;
                actions &= ~Common.CallAction.Park;

                return actions;
            }
        }

        public override UCMisc.UpdateResult Update(UCDevice.CallUpdateInfo info)
        {
            UCMisc.UpdateResult result = base.Update(info);

            StateObject state = UCExtensions.ObjectExtensions.Cast<StateObject>(info.Data);

            if (state != null)
            {
                CurrentState = state;
            }

            return result;
        }
    }
}
