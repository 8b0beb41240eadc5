/*
 * Turns a pasted cURL command into a request template: a URL with paging placeholders, the HTTP
 * method, the headers as indented JSON, the body, and the session expiry read from a bearer JWT.
 * Parse first folds shell line continuations into spaces so the regexes see one logical line. It
 * then extracts the URL, the body, the method (which depends on the body), the headers, and
 * finally the session info from those headers. InspectSession reruns only the session step on
 * headers JSON that was already saved. PvsSessionInfo rates the expiry against the current UTC
 * time and builds Spanish text for the user.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MercadoPagoNotifyWPF
{
    public class PvsSessionInfo
    {
        /// <summary>
        /// Null means no expiry could be read; IsExpired and ExpiresSoon are then both false.
        /// </summary>
        public DateTime? ExpiresAtUtc { get; set; }
        public DateTime? ExpiresAtLocal => ExpiresAtUtc?.ToLocalTime();
        public bool IsExpired =>
            ExpiresAtUtc.HasValue && ExpiresAtUtc.Value <= DateTime.UtcNow;
        /// <summary>
        /// True only in the window (now, now + 24h], so it is never true at the same time as
        /// IsExpired. Each property reads DateTime.UtcNow on its own, so results can change between
        /// calls.
        /// </summary>
        public bool ExpiresSoon =>
            ExpiresAtUtc.HasValue &&
            ExpiresAtUtc.Value > DateTime.UtcNow &&
            ExpiresAtUtc.Value <= DateTime.UtcNow.AddHours(24);
        /// <summary>
        /// Checks run in order: no expiry, expired, expiring soon, otherwise valid. For example, an
        /// expiry two hours ahead gives the "Vence pronto" text.
        /// </summary>
        public string FormatForUser()
        {
            if (!ExpiresAtLocal.HasValue)
            {
                return "No se pudo obtener la expiración automáticamente";
            }

            // A fixed pattern with the invariant culture keeps the text the same whatever the
            // machine locale.
            string localText = ExpiresAtLocal.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            if (IsExpired)
            {
                return "Vencida el " + localText + " hora local";
            }
            if (ExpiresSoon)
            {
                return "Vence pronto el " + localText + " hora local";
            }
            return "Vigente hasta " + localText;
        }
    }

    public class PvsCurlImportResult
    {
        public string ActivityUrl { get; set; }
        public string HttpMethod { get; set; }
        public string HeadersJson { get; set; }
        public string BodyJson { get; set; }
        public PvsSessionInfo Session { get; set; }
    }

    public static class PvsCurlImporter
    {
        /// <summary>
        /// Throws ArgumentException on blank input or when no URL is found. The body is extracted
        /// before the method because the method falls back to POST when a body exists.
        /// </summary>
        public static PvsCurlImportResult Parse(string curl)
        {
            if (string.IsNullOrWhiteSpace(curl))
            {
                throw new ArgumentException("Pegá el cURL copiado desde la pestaña Network de PVS.");
            }

            // Caret, backslash and backtick line continuations (cmd, bash and PowerShell styles)
            // become spaces. Stray carriage returns are removed after the CRLF caret and backslash
            // forms, so the later replacements see bare \n endings.
            string normalized = curl.Replace("^\r\n", " ").Replace("\\\r\n", " ")
                .Replace("\r", string.Empty)
                .Replace("^\n", " ").Replace("\\\n", " ")
                .Replace("`\r\n", " ").Replace("`\n", " ");

            string url = ExtractUrl(normalized);
            string body = ExtractBody(normalized);
            string method = ExtractMethod(normalized, body);
            JObject headers = ExtractHeaders(normalized);
            PvsSessionInfo session = ExtractSessionInfo(headers);

            return new PvsCurlImportResult
            {
                ActivityUrl = BuildActivityUrl(url),
                HttpMethod = method,
                HeadersJson = headers.ToString(Formatting.Indented),
                BodyJson = body,
                Session = session
            };
        }

        /// <summary>
        /// Blank or unparsable headers JSON yields an empty PvsSessionInfo instead of throwing.
        /// </summary>
        public static PvsSessionInfo InspectSession(string headersJson)
        {
            if (string.IsNullOrWhiteSpace(headersJson))
            {
                return new PvsSessionInfo();
            }

            try
            {
                return ExtractSessionInfo(JObject.Parse(headersJson));
            }
            catch (JsonException)
            {
                return new PvsSessionInfo();
            }
        }

        private static string ExtractUrl(string curl)
        {
            // The backreference \1 makes the closing quote match the opening one, and the lazy
            // group stops at the first such quote. The fallback takes an unquoted http(s) URL,
            // optionally after "-X METHOD", and ends it at the first whitespace.
            Match quoted = Regex.Match(curl, @"curl\s+(['""])(?<url>.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!quoted.Success)
            {
                quoted = Regex.Match(curl, @"curl\s+(?:-X\s+[A-Z]+\s+)?(?<url>https?://\S+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            if (!quoted.Success)
            {
                throw new ArgumentException("No se detectó una URL válida en el cURL.");
            }
            return Unescape(quoted.Groups["url"].Value.Trim());
        }

        private static JObject ExtractHeaders(string curl)
        {
            JObject headers = new JObject();
            foreach (Match match in Regex.Matches(curl, @"(?:-H|--header)\s+(['""])(?<header>.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                // Each quoted -H or --header argument is split at its first colon into a name and
                // a value.
                string raw = Unescape(match.Groups["header"].Value.Trim());
                int separator = raw.IndexOf(':');
                // A negative index means there is no colon, and zero means the text starts with
                // one (for example ":authority: host"). Both cases are skipped.
                if (separator <= 0)
                {
                    continue;
                }
                var name = raw.Substring(0, separator).Trim();
                var value = raw.Substring(separator + 1).Trim();
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value) && !ShouldSkipHeader(name))
                {
                    // A later header with the same name overwrites the earlier one. Names are
                    // compared case-sensitively here, so "Accept" and "accept" are both kept.
                    headers[name] = value;
                }
            }

            if (!headers.Properties().Any())
            {
                // When no header survives filtering, Accept: application/json is added so the
                // header set is never empty.
                headers["Accept"] = "application/json";
            }
            return headers;
        }

        /// <summary>
        /// Returns empty info when no token is found or its exp claim cannot be read.
        /// </summary>
        private static PvsSessionInfo ExtractSessionInfo(JObject headers)
        {
            string authorization = GetCaseInsensitiveHeaderValue(headers, "Authorization");
            if (string.IsNullOrWhiteSpace(authorization))
            {
                return new PvsSessionInfo();
            }

            DateTime expiresAtUtc;
            if (!TryReadJwtExpiration(authorization, out expiresAtUtc))
            {
                return new PvsSessionInfo();
            }

            return new PvsSessionInfo
            {
                ExpiresAtUtc = expiresAtUtc
            };
        }

        /// <summary>
        /// For a header whose name matches expectedName in any letter case, the text after "Bearer
        /// " up to whitespace or ';' is returned, even if it is not JWT-shaped. Without a Bearer
        /// prefix, the header falls through to the JWT-shape check.
        /// </summary>
        private static string GetCaseInsensitiveHeaderValue(JObject headers, string expectedName)
        {
            if (headers == null)
            {
                return string.Empty;
            }

            foreach (JProperty property in headers.Properties())
            {
                // Null or blank values are skipped before any matching.
                string value = property.Value?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                if (property.Name.Equals(expectedName, StringComparison.OrdinalIgnoreCase))
                {
                    Match bearer = Regex.Match(value, @"Bearer\s+([^\s;]+)", RegexOptions.IgnoreCase);
                    if (bearer.Success)
                    {
                        return bearer.Groups[1].Value;
                    }
                }

                // This check runs for every non-empty header, not only Authorization, so the first
                // value shaped like a JWT (three dot-separated base64url segments, the first
                // starting with "eyJ") is returned, even from a header earlier in the JSON order.
                Match token = Regex.Match(value, @"(eyJ[A-Za-z0-9-_]*\.[A-Za-z0-9-_]+\.[A-Za-z0-9-_]+)");
                if (token.Success)
                {
                    return token.Groups[1].Value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Base64url-decodes only the second dot-separated segment, parses it as JSON and reads exp
        /// as Unix seconds. Any failure (bad base64, invalid JSON, non-numeric exp) is caught and
        /// returns false.
        /// </summary>
        private static bool TryReadJwtExpiration(string jwt, out DateTime expiresAtUtc)
        {
            expiresAtUtc = DateTime.MinValue;
            try
            {
                string[] parts = jwt.Split('.');
                if (parts.Length < 2)
                {
                    return false;
                }
                byte[] payloadBytes = Base64UrlDecode(parts[1]);
                JObject payload = JObject.Parse(Encoding.UTF8.GetString(payloadBytes));
                // A missing exp, zero or negative, is treated as unreadable.
                long exp = payload["exp"]?.Value<long>() ?? 0;
                if (exp <= 0)
                {
                    return false;
                }
                expiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static byte[] Base64UrlDecode(string value)
        {
            string base64 = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops. For example, a 10-character segment gives
            // 10 % 4 = 2, so "==" is added to reach 12. A remainder of 1 gets no padding, and
            // FromBase64String then throws, which the caller catches.
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            return Convert.FromBase64String(base64);
        }

        private static string ExtractBody(string curl)
        {
            // Only --data-raw is recognized; a body given with -d or --data leaves the result
            // empty.
            Match match = Regex.Match(curl, @"--data-raw\s+(['""])(?<body>.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                return string.Empty;
            }
            return Unescape(match.Groups["body"].Value.Trim());
        }

        private static string ExtractMethod(string curl, string body)
        {
            // An explicit -X or --request wins and is upper-cased. Otherwise the method is GET
            // with no body and POST with one.
            Match match = Regex.Match(curl, @"(?:-X|--request)\s+(?<method>\S+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups["method"].Value.Trim().ToUpperInvariant();
            }
            return string.IsNullOrWhiteSpace(body) ? "GET" : "POST";
        }

        private static string BuildActivityUrl(string url)
        {
            // Example: ".../payments/search?limit=50&from_offset=0" becomes
            // ".../payments/get-payments_activity?limit={limit}&from_offset={from_offset}". The
            // first replacement consumes the '?' and writes it back, and a path ending in
            // "/payments/search" gains a trailing '?'.
            return Regex.Replace(
                Regex.Replace(
                Regex.Replace(url, @"/payments/search/?(\?|$)", "/payments/get-payments_activity?", RegexOptions.IgnoreCase),
                @"from_offset=\d+", "from_offset={from_offset}", RegexOptions.IgnoreCase),
                @"limit=\d+", "limit={limit}", RegexOptions.IgnoreCase);
        }

        private static bool ShouldSkipHeader(string name)
        {
            // Matching is done after trimming and lower-casing. Dropped names are host,
            // content-length, cookie, connection, association-id, te, and anything starting with
            // ':' or "sec-".
            string lower = name.Trim().ToLowerInvariant();
            return lower == "host" || lower == "content-length" || lower == "cookie"
                   || lower == "connection" || lower == "association-id" || lower == "te"
                   || lower.StartsWith(":", StringComparison.Ordinal) || lower.StartsWith("sec-", StringComparison.Ordinal);
        }

        private static string Unescape(string value)
        {
            // Only backslash-escaped double and single quotes are restored; other sequences such
            // as \n stay literal.
            return value.Replace("\\\"", "\"").Replace("\\'", "'").Trim();
        }
    }
}
