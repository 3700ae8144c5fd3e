/*
 * Lists the subscriber's contacts as peers. FetchPeers reads the contact list under the read lock
 * and turns each entry into a Peer through CreatePeer. Entries CreatePeer rejects are dropped.
 * Lookup by id and peer monitoring throw NotSupportedException.
 */
namespace Device.NetSapiens
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Device.NetSapiens.Client.DTO.Json;
    using UC.Common.Contacts;
    using UC.Common.Device;
    using UC.Common.Device.Features;
    using UC.Common.Extensions;

    public partial class NetSapiensDevice
    {
        private class PeerFeature : PeerFeature<NetSapiensDevice>
        {
            public PeerFeature(NetSapiensDevice device) : base(device)
            {
            }

            public override Task<Peer> FetchPeerById(string id)
            {
                throw new NotSupportedException();
            }

            public override Task<Peer[]> FetchPeers()
            {
                return Device._apiDataLocked.ReaderLockForResult(async s =>
                {
                    var peers = await s!.RestClient!.ReadContacts(s.Id, true);

                    return peers.ToEnumerableWithNullCheck().Select(CreatePeer).Where(o => o != null).ToArray();
                });
            }

            protected override Task<MonitorResult> InnerMonitorPeer(Peer peer)
            {
                throw new NotSupportedException();
            }

            protected override Task InnerUnmonitorPeer(Peer peer)
            {
                throw new NotSupportedException();
            }

            private Peer? CreatePeer(ContactDto p)
            {
                // Contacts without a Uid or User can't be dialled or identified, so they are
                // skipped, and FetchPeers filters the resulting nulls.
                if (p.Uid.IsNullOrEmpty() || p.User.IsNullOrEmpty())
                {
                    return null;
                }

                // Missing parts collapse cleanly: "Ann" with a null last name gives "Ann", and two
                // null names give an empty string after Trim.
                var name = string.Concat(p.FirstName, " ", p.LastName).Trim();
                var contact = Device.CreateContact(new ContactInfo(p.User!, name)
                {
                    LastName = p.LastName,
                    InternalInfo = new ContactInfo.InternalContactInfo
                    {
                        Email = p.Email,
                        Department = p.Group,
                        Location = p.Site
                    }
                });

                // The contact's Uid becomes the peer id and its email is passed for both email
                // arguments.
                return new Peer(this, p.Uid!, contact, p.Email!, p.Email);
            }
        }
    }
}
