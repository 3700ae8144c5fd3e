// Stand-in for the host's UC.Common framework: HTTP clients, the logging handler and the POST helpers.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UC.Common.Exceptions;

namespace UC.Common.Networking
{
    public sealed class HttpClientFactory
    {
        public static HttpClientFactory Default { get; } = new HttpClientFactory();

        public HttpClient CreateHttpClient() => new HttpClient(new HttpClientHandler());

        /// <summary>A client whose handler chain is built around the platform handler (e.g. to add logging).</summary>
        public HttpClient CreateHttpClient(Func<HttpClientHandler, HttpMessageHandler> createHandler) => new HttpClient(createHandler(new HttpClientHandler()));
    }

    /// <summary>Hands the text of each request and of its response to the two actions.</summary>
    public class HttpClientLoggingHandler2 : DelegatingHandler
    {
        private readonly Action<string> _sent;
        private readonly Action<string> _received;

        public HttpClientLoggingHandler2(HttpMessageHandler innerHandler, Action<string> sent, Action<string> received)
            : base(innerHandler)
        {
            _sent = sent;
            _received = received;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            _sent?.Invoke($"{request.Method} {request.RequestUri}{Environment.NewLine}{await ReadAsync(request.Content)}");
            var response = await base.SendAsync(request, cancellationToken);
            _received?.Invoke($"{(int)response.StatusCode} {response.ReasonPhrase} {request.RequestUri}{Environment.NewLine}{await ReadAsync(response.Content)}");
            return response;
        }

        private static async Task<string> ReadAsync(HttpContent content)
        {
            if (content == null)
                return string.Empty;
            await content.LoadIntoBufferAsync(); // buffered, so it can still be sent or read afterwards
            return await content.ReadAsStringAsync();
        }
    }

    public static class HttpClientExtensions
    {
        /// <summary>POSTs the content and parses the JSON answer; HttpResponseException on a non-success status.</summary>
        public static async Task<T> PostContentForResultAs<T>(this HttpClient client, string url, HttpContent content) =>
            JsonConvert.DeserializeObject<T>(await client.PostContentForResultAsString(url, content, null));

        /// <summary>POSTs the content with the extra headers and returns the answer; HttpResponseException on a non-success status.</summary>
        public static async Task<string> PostContentForResultAsString(this HttpClient client, string url, HttpContent content, IDictionary<string, string> headers)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            foreach (var header in headers ?? new Dictionary<string, string>())
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);

            using var response = await client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpResponseException(response.StatusCode, $"POST {url} answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            return body;
        }
    }
}
