// Stand-in of ServiceStack.Client's JsonServiceClient (ServiceStack is not served here): sends request DTOs over
// HttpClient to the DTO's [Route] for the verb, JSON through ServiceStack.Text; a non-2xx answer becomes a
// WebServiceException. The session cookie stays in CookieContainer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceStack
{
    public class JsonServiceClient : IDisposable
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private HttpClient _httpClient;

        public JsonServiceClient(string baseUrl)
        {
            BaseUri = baseUrl.TrimEnd('/');
        }

        public string BaseUri { get; }
        public IWebProxy Proxy { get; set; }
        public TimeSpan? Timeout { get; set; }
        public string UserAgent { get; set; }
        public CookieContainer CookieContainer { get; set; } = new CookieContainer();

        public void AddHeader(string name, string value) => _headers[name] = value;

        public TResponse Send<TResponse>(IReturn<TResponse> request) => SendAsync(request).GetAwaiter().GetResult();

        public void Send(IReturnVoid request) => SendAsync(request).GetAwaiter().GetResult();

        public Task<TResponse> SendAsync<TResponse>(IReturn<TResponse> request) => SendRequestAsync<TResponse>(request, null);

        public Task SendAsync(IReturnVoid request) => SendRequestAsync<byte[]>(request, null);

        public TResponse PostFileWithRequest<TResponse>(FileInfo fileToUpload, object request, string fieldName = "upload")
        {
            using var stream = fileToUpload.OpenRead();
            return PostFilesWithRequest<TResponse>(request, new[] { new UploadFile(stream) { FileName = fileToUpload.Name, FieldName = fieldName } });
        }

        public void PostFileWithRequest(FileInfo fileToUpload, object request, string fieldName = "upload") =>
            PostFileWithRequest<byte[]>(fileToUpload, request, fieldName);

        /// <summary>
        /// multipart/form-data: the DTO's non-null properties as fields, then the file parts.
        /// </summary>
        public TResponse PostFilesWithRequest<TResponse>(object request, IEnumerable<UploadFile> files)
        {
            var content = new MultipartFormDataContent();
            foreach (var property in Properties(request.GetType()))
            {
                var value = property.GetValue(request);
                if (value != null) content.Add(new StringContent(Format(value)), property.Name);
            }
            foreach (var file in files)
            {
                var part = new StreamContent(file.Stream);
                part.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType ?? "application/octet-stream");
                content.Add(part, file.FieldName ?? "upload", file.FileName ?? "file");
            }
            return SendRequestAsync<TResponse>(request, content, "POST").GetAwaiter().GetResult();
        }

        private async Task<TResponse> SendRequestAsync<TResponse>(object request, HttpContent content, string verb = null)
        {
            var (method, path, used) = ResolveRoute(request, verb);
            var url = BaseUri + path;
            if (content == null)
            {
                if (method == "GET" || method == "DELETE")
                {
                    var query = string.Join("&", Properties(request.GetType())
                        .Where(p => !used.Contains(p.Name))
                        .Select(p => (p.Name, Value: p.GetValue(request)))
                        .Where(p => p.Value != null)
                        .Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(Format(p.Value))));
                    if (query.Length > 0) url += (url.Contains('?') ? "&" : "?") + query;
                }
                else
                {
                    content = new StringContent(request.ToJson(), Encoding.UTF8, "application/json");
                }
            }

            using var message = new HttpRequestMessage(new HttpMethod(method), url) { Content = content };
            message.Headers.Accept.ParseAdd("application/json");
            foreach (var header in _headers)
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (!string.IsNullOrEmpty(UserAgent))
                message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);

            using var cts = new CancellationTokenSource(Timeout ?? TimeSpan.FromSeconds(100));
            using var response = await GetHttpClient().SendAsync(message, cts.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw CreateException(response, body);
            return Read<TResponse>(body);
        }

        private HttpClient GetHttpClient()
        {
            if (_httpClient == null)
            {
                var handler = new HttpClientHandler
                {
                    UseCookies = true,
                    CookieContainer = CookieContainer,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                };
                if (Proxy != null) handler.Proxy = Proxy;
                // Timeout is applied per request, so it may still change after the first one.
                _httpClient = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            }
            return _httpClient;
        }

        /// <summary>
        /// The route for the verb (given, from IGet/IPost/IPut/IDelete, else the route's own single verb, else POST)
        /// whose placeholders all have values, the one filling most placeholders first.
        /// </summary>
        private static (string Verb, string Path, HashSet<string> Used) ResolveRoute(object request, string verb)
        {
            var type = request.GetType();
            verb ??= request is IGet ? "GET" : request is IPut ? "PUT" : request is IDelete ? "DELETE"
                : request is IPost ? "POST" : null;

            (string Verb, string Path, HashSet<string> Used) best = default;
            foreach (var route in type.GetCustomAttributes<RouteAttribute>(true))
            {
                var verbs = (route.Verbs ?? "").ToUpperInvariant().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (verb != null && verbs.Length > 0 && !verbs.Contains(verb)) continue;

                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var complete = true;
                var path = Regex.Replace(route.Path, @"\{(\w+)\*?\}", m =>
                {
                    var value = Properties(type).FirstOrDefault(p => p.Name.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))?.GetValue(request);
                    if (value == null) { complete = false; return ""; }
                    used.Add(m.Groups[1].Value);
                    return Uri.EscapeDataString(Format(value));
                });
                if (complete && (best.Path == null || used.Count > best.Used.Count))
                    best = (verb ?? (verbs.Length == 1 ? verbs[0] : "POST"), path, used);
            }
            // ServiceStack's client falls back to its predefined route (/json/reply/{Name}) when
            // no [Route] fits, but this one throws instead.
            if (best.Path == null)
                throw new InvalidOperationException($"No route of {type.Name} for {verb ?? "any verb"} with the values given.");
            return best;
        }

        /// <summary>
        /// Public readable properties, the most derived first where a property is hidden by a new one.
        /// </summary>
        private static IEnumerable<PropertyInfo> Properties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name)
                .Select(g => g.OrderByDescending(p => Depth(p.DeclaringType)).First());

        private static int Depth(Type type) => type == null ? 0 : 1 + Depth(type.BaseType);

        /// <summary>
        /// Complex values go into query strings and form fields as JSON here, while ServiceStack's
        /// query string serializer writes them as JSV.
        /// </summary>
        private static string Format(object value) => value switch
        {
            string s => s,
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToJson(),
        };

        private static T Read<T>(byte[] body)
        {
            if (typeof(T) == typeof(byte[])) return (T)(object)body;
            if (typeof(T) == typeof(Stream)) return (T)(object)new MemoryStream(body);
            var text = Encoding.UTF8.GetString(body);
            if (typeof(T) == typeof(string)) return (T)(object)text;
            return string.IsNullOrWhiteSpace(text) ? default : text.FromJson<T>();
        }

        private static WebServiceException CreateException(HttpResponseMessage response, byte[] body)
        {
            var text = Encoding.UTF8.GetString(body);
            var status = text.TrimStart().StartsWith("{") ? text.FromJson<ErrorResponse>()?.ResponseStatus : null;
            var reason = response.ReasonPhrase ?? response.StatusCode.ToString();
            return new WebServiceException(status?.Message ?? reason)
            {
                StatusCode = (int)response.StatusCode,
                StatusDescription = reason,
                ErrorCode = status?.ErrorCode ?? reason,
                ResponseStatus = status,
                ResponseBody = text,
            };
        }

        public void Dispose() => _httpClient?.Dispose();
    }
}
