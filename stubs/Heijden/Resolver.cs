// Stand-in for the Heijden.DNS / Heijden.Dns.Portable package (not served here): the members the
// plug-in calls, handing the SRV query on to the served DnsClient package.
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;
using Heijden.DNS;

namespace Heijden.DNS
{
    public enum QType { SRV = 33 }

    public enum QClass { IN = 1 }

    public class RecordSRV
    {
        public ushort PRIORITY { get; set; }
        public ushort WEIGHT { get; set; }
        public ushort PORT { get; set; }
        public string TARGET { get; set; }
    }

    public class Response
    {
        public string Error { get; set; } = string.Empty;
        public RecordSRV[] RecordsSRV { get; set; } = Array.Empty<RecordSRV>();
    }
}

namespace Heijden.Dns.Portable
{
    public class Resolver
    {
        private readonly LookupClient _client;

        public Resolver()
        {
            _client = new LookupClient(new LookupClientOptions { UseCache = false });
        }

        public Resolver(string server, int port)
        {
            var address = IPAddress.TryParse(server, out var ip) ? ip : System.Net.Dns.GetHostAddresses(server).First();
            _client = new LookupClient(new LookupClientOptions(new NameServer(address, port)) { UseCache = false });
        }

        public async Task<Response> Query(string name, QType type, QClass queryClass)
        {
            try
            {
                var result = await _client.QueryAsync(name, (QueryType)type, (DnsClient.QueryClass)queryClass);
                return new Response
                {
                    Error = result.HasError ? result.ErrorMessage : string.Empty,
                    RecordsSRV = result.Answers.SrvRecords()
                        .Select(r => new RecordSRV { PRIORITY = r.Priority, WEIGHT = r.Weight, PORT = r.Port, TARGET = r.Target.Value })
                        .ToArray()
                };
            }
            catch (DnsResponseException ex)
            {
                return new Response { Error = ex.Message };
            }
        }
    }
}
