/*
 * Builds an ordered list of server base URIs from DNS SRV records, keeping the original URL's
 * scheme and port, or uses only the original URL when there is no lookup name or the lookup yields
 * nothing. MoveNext moves a cursor that BaseUri reads, so BaseUri is null before the first
 * MoveNext.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Extensions;

using static Device.NetSapiens.Client.RestClient;
using Heijden.Dns.Portable;
using Heijden.DNS;

namespace Device.NetSapiens
{
	public class NetSapiensUriProvider : IUriProvider
	{
		public static async Task<NetSapiensUriProvider> CreateFromBranding(string originalUrl)
		{
			return await Create(originalUrl, Branding.NetSapiens.ServerLookup.Value);
		}

		public static async Task<NetSapiensUriProvider> Create(string originalUrl, string dnsResolve = null)
		{
			string[] uris = null;

			if (!dnsResolve.IsNullOrEmpty())
			{
				// Uses the branded DNS server on port 53 when one is set, otherwise the resolver's
				// default.
				var dns = !Branding.General.DnsServer.Value.IsNullOrEmpty() ? new Resolver(Branding.General.DnsServer.Value, 53) : new Resolver();

				var response = await dns.Query(dnsResolve, QType.SRV, QClass.IN);
				if (string.IsNullOrEmpty(response.Error) && response.RecordsSRV.Any())
				{
					var baseUrl = new Uri(originalUrl);

					// Ascending priority, then ascending weight, so priority 10 comes before
					// priority 20 whatever their weights.
					uris = response
						.RecordsSRV
						.OrderBy(x => x.PRIORITY)
						.ThenBy(x => x.WEIGHT)
						.Select(x =>
						{
							if (x.TARGET.EndsWith(".")) x.TARGET = x.TARGET.Remove(x.TARGET.Length - 1); // DNS may return a fully qualified name ending in ".", which has to be removed
							var builder = new UriBuilder(baseUrl.Scheme, x.TARGET, baseUrl.Port);
							return builder.ToString();
						})
						.ToArray();
				}
			}

			if (uris == null || !uris.Any())
			{
				uris = new[] 
				{
					originalUrl
				};
			}

			return new NetSapiensUriProvider(uris);
		}

		public string[] ResolvedUris { get { return _resolvedUris; } }
		private readonly string[] _resolvedUris;
		/// <summary>
		/// Starts at -1 so the first MoveNext selects index 0.
		/// </summary>
		private int _resolverIndex = -1;

		private NetSapiensUriProvider(string[] resolvedUris)
		{
			_resolvedUris = resolvedUris;
		}

		public bool MoveNext(bool loop)
		{
			_resolverIndex++;
			// With loop the cursor wraps to 0 past the end and always returns true; without it,
			// false once past the last URI.
			if (loop)
			{
				if (_resolverIndex >= ResolvedUris.Length)
					_resolverIndex = 0;
				return true;
			}
			else
				return _resolverIndex < ResolvedUris.Length;
		}

		public string BaseUri { get { return _resolverIndex >= 0 && _resolverIndex < ResolvedUris.Length ? ResolvedUris[_resolverIndex] : null; } }
	}
}
