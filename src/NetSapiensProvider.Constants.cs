/*
 * Holds the provider's string constants: subscriber types, call-state words, SIP and tel URI
 * parts, caller-id fallbacks and yes/no entry options. Because they are const, their values are
 * compiled into each caller, so changing one means rebuilding the code that uses it.
 */
namespace Device.NetSapiens
{
    public partial class NetSapiensProvider
    {
        public const string ScopeCallCenter         = "Call Center Agent";
        public const string SubscriberTypeSession   = "call";
        public const string SubscriberTypeNumber    = "number";
        public const string ClientCallKeyFormat     = "N";
        public const string CallTypeWebRtcIncoming  = "sip:start@call";
        public const string CallTypeSession         = "device";
        public const string CallInfoPark            = "park";
        /// <summary>
        /// DialPrefix and E164PlusPrefix both hold "+", but they are separate constants, so
        /// changing one leaves the other as it is.
        /// </summary>
        public const string DialPrefix              = "+";
        public const string SipPrefix               = "sip:";
        public const string E164PlusPrefix          = "+";
        public const string TelSuffix               = "t";
        public const string SipSuffix2              = "a";
        public const string SipSuffix3              = "wp";
        public const string AnonymousCallerIdName   = "Anonymous";
        /// <summary>
        /// The five CallAction values below are lower-case state words, running from ringing
        /// through disconnected, and each is distinct.
        /// </summary>
        public const string CallActionRinging       = "ringing";
        public const string CallActionProgressing   = "progressing";
        public const string CallActionAnswered      = "active";
        public const string CallActionHoldStart     = "held";
        public const string CallActionDisconnected  = "disconnected";
        public const string NumberActiveAlways      = "immediate";
        public const string ParkCallActionAni       = "Call Park";
        /// <summary>
        /// Begins with the same "sip:" text as SipPrefix.
        /// </summary>
        public const string ParkCallFromUri         = "sip:park";
        public const string NumberNoName            = "Unknown";
        /// <summary>
        /// Unlike SipPrefix, these scheme names have no colon.
        /// </summary>
        public const string NumberTelUri            = "tel";
        public const string NumberSipUri            = "sip";
        public const string NumberEmpty             = "";
        public const string EntryOptionYes          = "yes";
        public const string EntryOptionNo           = "no";
    }
}
