using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Alsano.CommonUtils.Services
{
    public class HttpService : IHttpService
    {
        /// <summary>
        /// Hook for tests or custom pipelines. Only use in single-thread mode
        /// </summary>
        protected virtual HttpClient CreateHttpClient() => new HttpClient();

        /// <summary>
        /// Non-success status codes are returned, not thrown, so they never trigger a retry; only
        /// exceptions do.
        /// </summary>
        public async Task<HttpServiceResponse<T>> MakeHttpCall<T>(
            HttpMethod httpMethod,
            string apiUri,
            Dictionary<string, string> postParams = null,
            StringContent content = null,
            Dictionary<string, string> headers = null,
            AuthenticationHeaderValue authorization = null,
            MediaTypeWithQualityHeaderValue acceptHeader = null,
            TimeSpan? timeout = null,
            CurlType curlType = CurlType.None,
            int retryCount = 0) // number of retries on failure
        {
            // With retryCount 0 this loop is skipped and only the final send below runs; with
            // retryCount 2 there are up to three sends in all.
            for (int attempt = 0; attempt < retryCount; attempt++)
            {
                // Any exception in these attempts is swallowed so the next attempt runs; only the
                // final send lets an exception reach the caller.
                try
                {
                    // each attempt disposes its request content, so send a copy
                    return await SendOnceAsync<T>(
                            httpMethod,
                            apiUri,
                            postParams,
                            content == null ? null : await CloneStringContentAsync(content).ConfigureAwait(false),
                            headers,
                            authorization,
                            acceptHeader,
                            timeout,
                            curlType,
                            attempt)
                        .ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }

            // if we exhaust the loop, make the final attempt
            return await SendOnceAsync<T>(
                    httpMethod,
                    apiUri,
                    postParams,
                    content,
                    headers,
                    authorization,
                    acceptHeader,
                    timeout,
                    curlType,
                    retryCount)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// One-shot request: no retry logic, just send and parse.
        /// </summary>
        private async Task<HttpServiceResponse<T>> SendOnceAsync<T>(
            HttpMethod httpMethod,
            string apiUri,
            Dictionary<string, string> postParams,
            StringContent content,
            Dictionary<string, string> headers,
            AuthenticationHeaderValue authorization,
            MediaTypeWithQualityHeaderValue acceptHeader,
            TimeSpan? timeout,
            CurlType curlType,
            int attempt)
        {
            // A new client per call so the per-call timeout never leaks into other requests; the
            // client is disposed with this call.
            using var httpClient = CreateHttpClient();

            if (timeout.HasValue)
                httpClient.Timeout = timeout.Value;

            // build the request
            using var requestMessage = new HttpRequestMessage(httpMethod, apiUri);

            // attach body
            if (postParams != null)
                requestMessage.Content = new FormUrlEncodedContent(postParams);
            // When both postParams and content are given, content wins and the form body is
            // dropped.
            if (content != null)
                requestMessage.Content = content;

            // add headers
            if (headers != null)
            {
                // Content-Type is skipped here because it is a content header; it is applied to
                // the content further down.
                foreach (var h in headers)
                {
                    // Never manually add Content-Type to requestMessage.Headers.
                    // Use requestMessage.Content.Headers.ContentType instead.
                    if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // TryAddWithoutValidation silently ignores headers it rejects instead of
                    // throwing.
                    requestMessage.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }

            // add authorization
            if (authorization != null)
                requestMessage.Headers.Authorization = authorization;

            // ensure accept header
            if (acceptHeader != null)
                if (! httpClient.DefaultRequestHeaders.Accept.Contains(acceptHeader))
                    requestMessage.Headers.Accept.Add(acceptHeader);

            // after you’ve built your HttpRequestMessage (and added headers/content):
            if (headers?.FirstOrDefault(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)).Value is { } ct && requestMessage.Content != null)
            {
                // Remove first so the supplied Content-Type replaces the one StringContent or
                // FormUrlEncodedContent already set. The key matches in any case, as in the skip
                // above.
                requestMessage.Content.Headers.Remove("Content-Type");
                requestMessage.Content.Headers.Add("Content-Type", ct);
            }

            // Rendered before sending, while the request content is still readable.
            string curlCommand = curlType == CurlType.None 
                ? null
                : await ToCurlCommandPrettyAsync(requestMessage).ConfigureAwait(false);

            // send
            var response = await httpClient.SendAsync(requestMessage).ConfigureAwait(false);

            // read & parse
            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var reader = new StreamReader(stream);
            var body = await reader.ReadToEndAsync().ConfigureAwait(false);

            T parsed = default;
            // Bodies of failed responses and empty bodies are never parsed, so ResponseObject
            // stays default.
            if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(body))
            {
                try
                {
                    parsed = ParseResponse<T>(body);
                }
                catch (Exception ex)
                {
                    // A parse failure is reported as status 510 with the body and the error text
                    // combined; the real response and the curl text are not returned.
                    return new HttpServiceResponse<T>(
                        new HttpResponseMessage(System.Net.HttpStatusCode.NotExtended), //override status code
                        $"Original Body:\n{body}\n\nParsing Exception:\n{ex.Message}",
                        default
                    );
                }
            }

            return new HttpServiceResponse<T>(response, body, parsed, curlCommand);
        }

        public static T ParseResponse<T>(string responseBody)
        {
            // Checks run from most specific to most general; XML sniffing comes before the
            // Newtonsoft fallback so XML bodies never reach the JSON parser.
            Type t = typeof(T);
            // primitives and string
            if (t.IsPrimitive || t == typeof(decimal) || t == typeof(string))
                return (T)Convert.ChangeType(responseBody, typeof(T));

            // some common object types

            // Newtonsoft.Json.Linq.JObject
            if (t == typeof(JObject))
                return (T)(object)JObject.Parse(responseBody);

            // Newtonsoft.Json.Linq.JArray
            if (t == typeof(JArray))
                return (T)(object)JArray.Parse(responseBody);

            // System.Xml.Linq.XDocument
            if (t == typeof(XDocument))
                return (T)(object)XDocument.Parse(responseBody);

            // System.Xml.Linq.XElement
            if (t == typeof(XElement))
                return (T)(object)XElement.Parse(responseBody);

            // System.Text.Json.JsonElement
            if (t == typeof(JsonElement))
                return System.Text.Json.JsonSerializer.Deserialize<T>(responseBody);

            // System.Collections.Generic.List<JsonElement>
            if (t.IsGenericType
                && t.GetGenericTypeDefinition() == typeof(List<>)
                && t.GetGenericArguments()[0] == typeof(JsonElement))
            {
                // Each JsonElement is cloned so it no longer depends on the JsonDocument it was
                // read from.
                return (T)(object)CloneJsonElementList(System.Text.Json.JsonSerializer.Deserialize<List<JsonElement>>(responseBody));
            }

            // List<Dictionary<string,string>>
            // List<Dictionary<string,object>>
            if (IsListOfStringKeyedDictionary(t, out var valueType))
            {
                // Handled before the XML check because these lists are built from either JSON or
                // XML.
                return (T)ParseListOfDictionaries(responseBody, valueType);
            }

            // use xml
            if (LooksLikeXml(responseBody))
                return DeserializeXml<T>(responseBody);

            // fallback to Newtonsoft.Json serializer
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(responseBody);
        }
        
        private static async Task<StringContent> CloneStringContentAsync(StringContent original)
        {
            // Reads the whole body once; the media type defaults to application/json and the
            // charset to utf-8 when the original has none.
            var body = await original.ReadAsStringAsync().ConfigureAwait(false);
            var mediaType = original.Headers.ContentType?.MediaType ?? "application/json";
            var encoding = System.Text.Encoding.GetEncoding(
                original.Headers.ContentType?.CharSet ?? "utf-8");
            return new StringContent(body, encoding, mediaType);
        }

        // Skip headers that HttpClient manages; printing them can be misleading
        private static bool ShouldSkipHeader(string headerName)
        {
            // Both values are set by HttpClient when sending, so a printed copy could disagree
            // with what is sent.
            return headerName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                || headerName.Equals("Host", StringComparison.OrdinalIgnoreCase);
        }

        // Decide if the body is text-like to avoid binary data issues
        private static bool IsTextLike(string mediaType, byte[] bodyBytes)
        {
            // Without a media type the bytes decide.
            if (string.IsNullOrWhiteSpace(mediaType))
                return LooksLikeText(bodyBytes); // conservative default: inspect bytes

            // Lowercased so the substring checks below match regardless of case.
            mediaType = mediaType.ToLowerInvariant();

            // Text/known textual subtypes
            if (mediaType.StartsWith("text/")) return true;
            if (mediaType.Contains("json")) return true;          // application/json, application/ld+json, etc.
            if (mediaType.Contains("xml")) return true;           // application/xml, image/svg+xml, etc.
            if (mediaType.Contains("javascript")) return true;    // application/javascript
            if (mediaType.Contains("x-www-form-urlencoded")) return true;
            if (mediaType.Contains("graphql")) return true;       // application/graphql

            // Binary or unknown media type
            return false;
        }

        // Heuristic to quickly detect text vs binary: presence of NUL bytes => binary
        private static bool LooksLikeText(byte[] bytes)
        {
            // Check a limited prefix to keep it fast for large payloads
            var span = bytes.Take(256);
            // Any NUL byte in the first 256 bytes marks the body as binary.
            foreach (var b in span)
                if (b == 0) return false;
            return true;
        }

        // Escape single quotes for POSIX shells (bash/zsh) by ending the quote, adding an escaped single quote, then reopening:
        //   O'Reilly → 'O'"'"'Reilly'
        // Note: For PowerShell/cmd, this quoting is not valid.
        private static string EscapeShellArg(string value)
        {
            // A null value becomes an empty quoted argument rather than throwing.
            if (value == null) return "''";
            return "'" + value.Replace("'", "'\"'\"'") + "'";
        }
        
        /// <summary>
        /// Writes the HTTP request as an equivalent curl command with multiline formatting for readability.
        /// Examples: GET/POST/PUT with headers, raw body or form-encoded body.
        /// </summary>
        public static async Task<string> ToCurlCommandPrettyAsync(HttpRequestMessage request)
        {
            // Exceptions come from here rather than later while building the string.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.RequestUri == null) throw new ArgumentException("RequestUri cannot be null.", nameof(request));

            var lines = new StringBuilder();

            // 1) Method
            //    Rendered as: curl \
            //    Continued lines are indent with 2 spaces and end with a trailing backslash "\" for multiline readability.
            lines.AppendLine("curl \\");
            // Every argument goes through EscapeShellArg, so output is only valid for POSIX
            // shells.
            lines.AppendLine($"  -X {EscapeShellArg(request.Method.Method)} \\");

            // 2) Request headers (non-content)
            foreach (var header in request.Headers)
            {
                if (ShouldSkipHeader(header.Key))
                    continue;

                // Multiple header values are joined with ", " into one -H argument.
                var joined = string.Join(", ", header.Value);
                lines.AppendLine($"  -H {EscapeShellArg($"{header.Key}: {joined}")} \\");
            }

            // 3) Content headers + body
            if (request.Content != null)
            {
                // Content headers (Content-Type, Content-Length, etc.)
                foreach (var header in request.Content.Headers)
                {
                    if (ShouldSkipHeader(header.Key))
                        continue;

                    var joined = string.Join(", ", header.Value);
                    lines.AppendLine($"  -H {EscapeShellArg($"{header.Key}: {joined}")} \\");
                }

                // Read body safely without consuming request content
                var bodyBytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                // An empty body adds no data flag at all.
                if (bodyBytes.Length > 0)
                {
                    // Binary detection runs on the bytes before deciding whether to decode them as
                    // a string.
                    var isTextLike = IsTextLike(request.Content.Headers.ContentType?.MediaType, bodyBytes);

                    if (isTextLike)
                    {
                        // Render as text (decodes according to Content-Type charset, if any)
                        var bodyString = await request.Content.ReadAsStringAsync().ConfigureAwait(false);

                        // --data-raw preserves bytes exactly (no @file interpretation)
                        lines.AppendLine($"  --data-raw {EscapeShellArg(bodyString)} \\");
                    }
                    else
                    {
                        // Binary body: we cannot safely inline here. Provide a hint placeholder.
                        lines.AppendLine($"  --data-binary {EscapeShellArg("<BINARY_DATA_HERE>")} \\");
                    }
                }
            }

            // 4) URL (last token, never terminated with a trailing backslash)
            //    We render: "  '<url>'"
            lines.Append($"  {EscapeShellArg(request.RequestUri.ToString())}");

            // The URL comes last with no trailing backslash, so the command ends there.
            return lines.ToString();
        }

        private static List<JsonElement> CloneJsonElementList(List<JsonElement> list)
        {
            // A null list from a "null" JSON body becomes an empty list.
            return list?.Select(e => e.Clone()).ToList()
                   ?? new List<JsonElement>();
        }

        /// <summary>
        /// Simple check to see if the body is XML (leading '<' after optional BOM).
        /// </summary>
        private static bool LooksLikeXml(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return false;
            // A leading BOM and whitespace are ignored; any other first character means not XML.
            var trimmed = body.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            return trimmed.StartsWith("<", StringComparison.Ordinal);
        }

        /// <summary>
        /// XML deserialize for DTOs/POCOs and simple shapes (e.g., string/int).
        /// </summary>
        private static T DeserializeXml<T>(string xml)
        {
            // If someone asks for string/primitive at the top-level, XmlSerializer can handle
            var serializer = new XmlSerializer(typeof(T));
            using var reader = new StringReader(xml);
            return (T)serializer.Deserialize(reader);
        }

        /// <summary>
        /// Returns true if t is List&lt;Dictionary&lt;string,V&gt;&gt; where V is string or object.
        /// </summary>
        private static bool IsListOfStringKeyedDictionary(Type t, out Type valueType)
        {
            // valueType is null whenever this returns false.
            valueType = null;
            if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(List<>))
                return false;

            var inner = t.GetGenericArguments()[0];
            if (!inner.IsGenericType || inner.GetGenericTypeDefinition() != typeof(Dictionary<,>))
                return false;

            var args = inner.GetGenericArguments();
            // Treat only string-keyed dictionaries specially
            if (args[0] != typeof(string)) return false;

            // Specialize if V is string -> parse into Dictionary<string,string>
            // Or if V is object (common for JSON) -> parse into Dictionary<string,object>
            if (args[1] != typeof(string) && args[1] != typeof(object))
                return false;

            // Only string or object values are accepted, so the caller needs no other cases.
            valueType = args[1];
            return true;
        }

        /// <summary>
        /// Parses "data" when target is List&lt;Dictionary&lt;string,string&gt;&gt; or List&lt;Dictionary&lt;string,object&gt;&gt;,
        /// regardless of whether the body is JSON or XML.
        /// </summary>
        private static object ParseListOfDictionaries(string body, Type valueType)
        {
            // For object values XML still yields strings, since attributes and element text are
            // read as text.
            bool wantObject = (valueType == typeof(object));

            // XML path
            if (LooksLikeXml(body))
            {
                return wantObject
                    ? XmlToListOfDictionaries<object>(body)
                    : XmlToListOfDictionaries<string>(body);
            }

            // JSON path: support both [ {..}, {..} ] and { "data": [ ... ] }
            var token = JToken.Parse(body);
            // For a wrapping object the first array-valued property is used, whatever its name; an
            // object with no array property is passed through as is.
            if (token is JObject jo)
            {
                // Try common wrapper props
                var arrayProp = jo.Properties().FirstOrDefault(p => p.Value.Type == JTokenType.Array);
                if (arrayProp != null)
                    token = arrayProp.Value;
            }

            if (wantObject)
            {
                return token.ToObject<List<Dictionary<string, object>>>();
            }
            else
            {
                return token.ToObject<List<Dictionary<string, string>>>();
            }
        }

        /// <summary>
        /// Converts an XML body of repeated elements into a list of dictionaries:
        /// maps attribute & child element names -> values (strings). Root element's children are treated as records.
        /// </summary>
        private static List<Dictionary<string, TValue>> XmlToListOfDictionaries<TValue>(string xml)
        {
            // Only direct children of the root are records; deeper nesting is flattened to
            // child.Value, the concatenated text.
            var doc = XDocument.Parse(xml);
            var records = new List<Dictionary<string, TValue>>();

            var root = doc.Root;
            if (root == null) return records;

            // Treat each child of root as one record
            foreach (var el in root.Elements())
            {
                var dict = new Dictionary<string, TValue>();

                // attributes
                foreach (var attr in el.Attributes())
                {
                    // An attribute and a child element with the same local name share one key; the
                    // child element, written later, wins.
                    dict[attr.Name.LocalName] = (TValue)(object)attr.Value;
                }
                // child elements
                foreach (var child in el.Elements())
                {
                    dict[child.Name.LocalName] = (TValue)(object)child.Value;
                }

                records.Add(dict);
            }

            return records;
        }
    }
}
