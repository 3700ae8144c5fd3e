/*
 * Builds the call history list from the server's CDR records. FetchCallHistory asks the REST
 * client, under the read lock, for records from 45 days ago up to one day ahead. It drops records
 * without an id or whose original destination starts with the park URI. It then maps each
 * remaining record through CreateCallHistory, which normalises both numbers with CleanNumber and
 * wraps them in contacts.
 */
namespace Device.NetSapiens
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using UC.Common;
    using UC.Common.Branding;
    using UC.Common.Contacts;
    using UC.Common.Device;
    using UC.Common.Device.Features;
    using UC.Common.Extensions;
    using UC.Common.Utils;

    public partial class NetSapiensDevice
    {
        private class CallHistoryFeature : CallHistoryFeature<NetSapiensDevice>
        {
            public CallHistoryFeature(NetSapiensDevice device) : base(device)
            {
            }

            public override Task<CallHistoryItem[]> FetchCallHistory()
            {
                return Device._apiDataLocked.ReaderLockForResult(async s =>
                {
                    var start = DateTime.Now;
                    // The end is taken from the first `start` before it is reassigned. A call at
                    // 10:00 today asks for records from 10:00 45 days ago to 10:00 tomorrow.
                    var end = start.AddDays(1);
                    start = DateTime.Now.AddDays(-45);

                    var cdrs = await s!.RestClient!.GetCdr2(s.Id, s.Domain, start, end, 50);

                    return cdrs
                        .Where(o => !o.CdrId.IsNullOrEmpty() && !o.OrigToUri.SafeStartsWith(NetSapiensProvider.ParkCallFromUri, StringComparison.OrdinalIgnoreCase))
                        .Select(o => CreateCallHistory(o))
                        .ToArray();
                });
            }

            private string CleanNumber(string? numString)
            {
                // A null number becomes the provider's empty-number constant instead of failing
                // later.
                if (numString == null)
                {
                    return NetSapiensProvider.NumberEmpty;
                }

                if (numString.StartsWith(NetSapiensProvider.SipPrefix))
                {
                    // The SIP prefix is stripped ignoring case, even though the check above is
                    // case-sensitive.
                    numString = numString.StripPrefix(NetSapiensProvider.SipPrefix, StringComparison.OrdinalIgnoreCase);

                    string? user = null;
                    string? domain = null;
                    // When the remainder splits into user and domain at '@', only the user part is
                    // kept; otherwise the remainder is returned whole.
                    if (!numString.SplitEmailString(ref user, ref domain))
                    {
                        return numString;
                    }

                    return user!;
                }

                // E164 plus removed, assume enterprise, add back just international
                if (NetSapiensProvider.AddInternationalPrefix && !numString.StartsWith(NetSapiensProvider.E164PlusPrefix) && numString.Length > 10)
                {
                    numString = NetSapiensProvider.E164PlusPrefix + numString;
                }

                return numString;
            }

            private CallHistoryItem CreateCallHistory(Client.DTO.Json.Cdr2Dto c)
            {
                // Type 0 is outgoing and any other type incoming; type 2 also marks the call
                // unanswered, so missed calls are listed as unanswered incoming calls.
                var callDirection = c.Type == 0 ? CallDirection.Outgoing : CallDirection.Incoming;
                var isMissed = c.Type == 2;
                var callerIdNumber = CleanNumber(c.Number);
                var calledNumber = CleanNumber(c.OrigToUri);

                var callerIdContact = Device.CreateContact(new ContactInfo(callerIdNumber));
                var calledContact = Device.CreateContact(new ContactInfo(calledNumber));

                return new CallHistoryItem(c.CdrId!)
                {
                    StartTimeUtc = DateTimeUtils.DateTimeFromUnixTimestampSeconds(c.TimeStart),
                    Duration = TimeSpan.FromSeconds(c.Duration),
                    Direction = callDirection,
                    CalledContact = calledContact,
                    CallerContact = callerIdContact,
                    IsAnswered = !isMissed
                };
            }
        }
    }
}
