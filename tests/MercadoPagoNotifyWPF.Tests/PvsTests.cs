/*
 * Tests the import of a copied curl command and the fetcher that replays it. PvsCurlImporter.Parse
 * turns the command into an activity URL template, a method, headers JSON, a body and a session
 * expiry. PvsActivityFetcher fills the limit and offset placeholders, sends the request to a
 * LocalServer and maps the JSON items into payments, keeping only those dated inside the requested
 * day range. The Jwt helper gives the authorization header a token whose expiry the importer can
 * read.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MercadoPagoNotifyWPF.Tests;

public class PvsTests
{
    /// <summary>
    /// The placeholder form the fetcher fills. Tests that skip the importer pass it directly.
    /// </summary>
    private const string ActivityPath = "api/payments/get-payments_activity?limit={limit}&from_offset={from_offset}";

    /// <summary>
    /// The token has fixed first and last segments. The middle one is the base64url encoding of a
    /// JSON object holding only exp: padding is stripped, and + and / become - and _. The importer
    /// reads exp as Unix seconds, as the expiry assertion below compares it.
    /// </summary>
    private static string Jwt(long exp)
    {
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":" + exp + "}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return "eyJhbGciOiJIUzI1NiJ9." + payload + ".c2lnbmF0dXJl";
    }

    [Fact]
    public async Task TheFetcherSendsTheImportedRequestAndKeepsTodaysItems()
    {
        string today = DateTime.Today.AddHours(10).ToString("yyyy-MM-ddTHH:mm:ss");
        string yesterday = DateTime.Today.AddDays(-1).AddHours(10).ToString("yyyy-MM-ddTHH:mm:ss");
        // The three items use different field names. The first has date_created, amount and a
        // payer name. The second has date, transaction_amount, a string status and only a payer
        // email. The third is dated yesterday and must be left out.
        using var server = new LocalServer(200,
            "{\"results\":[" +
            "{\"id\":11,\"date_created\":\"" + today + "\",\"amount\":1500.5,\"currency_id\":\"ARS\",\"payer\":{\"name\":\"Ana\",\"email\":\"ana@example.com\"},\"operation_type\":\"tip\",\"status\":1}," +
            "{\"id\":12,\"date\":\"" + today + "\",\"transaction_amount\":20,\"payer\":{\"email\":\"luis@example.com\"},\"status\":\"3\"}," +
            "{\"id\":13,\"date_created\":\"" + yesterday + "\",\"amount\":99,\"status\":1}]}");
        // The curl targets a search path with its own limit and offset, which the importer
        // replaces with the activity path and placeholders. The --data-raw body makes the method
        // POST.
        var imported = PvsCurlImporter.Parse(
            "curl '" + server.Url + "api/payments/search?limit=50&from_offset=20' \\\n" +
            "  -H 'authorization: Bearer " + Jwt(4102444800) + "' \\\n" +
            "  -H 'x-store: 42' \\\n" +
            "  --data-raw '{\"page\":1}'");

        var fetcher = new PvsActivityFetcher(imported.ActivityUrl, imported.HttpMethod, imported.HeadersJson, imported.BodyJson);
        // Limit is filled from the last argument, 10, and offset starts at 0, whatever values the
        // copied URL carried.
        var (success, payments, error) = await fetcher.FetchRecentAsync(DateTime.Today, DateTime.Today, 10);

        Assert.True(success, error);
        Assert.Equal("POST", server.Method);
        Assert.Equal("/api/payments/get-payments_activity?limit=10&from_offset=0", server.PathAndQuery);
        Assert.Equal("Bearer " + Jwt(4102444800), server.Headers["authorization"]);
        Assert.Equal("42", server.Headers["x-store"]);
        Assert.Equal("{\"page\":1}", server.RequestBody);
        Assert.Equal(2, payments.Count);
        // Numeric ids and statuses come back as strings, the payer falls back to the email when no
        // name is given, the date text is kept as received, and Raw holds the original JSON item.
        Assert.Equal("11", payments[0].Id);
        Assert.Equal(1500.5, payments[0].Amount);
        Assert.Equal("ARS", payments[0].Currency);
        Assert.Equal("Ana", payments[0].Payer);
        Assert.Equal("tip", payments[0].OperationType);
        Assert.Equal("1", payments[0].Status);
        Assert.Equal(today, payments[0].Date);
        Assert.Equal(20, payments[1].Amount);
        Assert.Equal("luis@example.com", payments[1].Payer);
        Assert.Equal("3", (string)payments[1].Raw["status"]);
    }

    [Fact]
    public async Task ATopLevelArrayIsReadWithAPlainGet()
    {
        // A bare top-level array is read as well as a results wrapper. The headers JSON may be an
        // empty array, and an empty body goes with GET.
        using var server = new LocalServer(200, "[{\"id\":\"x\",\"date_created\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\",\"amount\":5,\"status\":2}]");
        var (success, payments, _) = await new PvsActivityFetcher(server.Url + ActivityPath, "GET", "[]", "").FetchRecentAsync(DateTime.Today, DateTime.Today, 10);

        Assert.True(success);
        Assert.Equal("GET", server.Method);
        Assert.Equal("x", Assert.Single(payments).Id);
    }

    [Fact]
    public async Task ARefusedSessionGivesTheStatusCode()
    {
        using var server = new LocalServer(401, "{\"message\":\"unauthorized\"}");
        // A 401 gives success false, an empty list rather than null, and an error that starts with
        // the status code.
        var (success, payments, error) = await new PvsActivityFetcher(server.Url + ActivityPath, "GET", "{\"Accept\":\"application/json\"}", "").FetchRecentAsync(DateTime.Today, DateTime.Today, 10);

        Assert.False(success);
        Assert.Empty(payments);
        Assert.StartsWith("HTTP 401", error);
    }

    [Fact]
    public void ABashCurlIsImported()
    {
        // Bash continuations here end in a backslash followed by CRLF.
        var result = PvsCurlImporter.Parse(
            "curl 'https://pvs.example/api/payments/search?limit=50&from_offset=0' \\\r\n" +
            "  -H 'accept: application/json' \\\r\n" +
            "  -H 'authorization: Bearer " + Jwt(1900000000) + "' \\\r\n" +
            "  -H 'cookie: session=abc' \\\r\n" +
            "  -H 'sec-fetch-mode: cors' \\\r\n" +
            "  -H ':authority: pvs.example' \\\r\n" +
            "  --data-raw '{\"filters\":[]}'");
        // Of the five headers, only accept and authorization remain. Cookie, sec-fetch-mode and
        // the :authority pseudo-header are dropped, which leaves a count of 2.
        var headers = JObject.Parse(result.HeadersJson);

        Assert.Equal("https://pvs.example/api/payments/get-payments_activity?limit={limit}&from_offset={from_offset}", result.ActivityUrl);
        Assert.Equal("POST", result.HttpMethod);
        Assert.Equal("{\"filters\":[]}", result.BodyJson);
        Assert.Equal("application/json", (string)headers["accept"]);
        Assert.NotNull(headers["authorization"]);
        Assert.Null(headers["cookie"]);
        Assert.Null(headers["sec-fetch-mode"]);
        Assert.Equal(2, headers.Count);
        // The session expiry is the token's exp taken as UTC seconds. InspectSession must derive
        // the same value from the headers JSON alone.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1900000000).UtcDateTime, result.Session.ExpiresAtUtc);
        Assert.Equal(result.Session.ExpiresAtUtc, PvsCurlImporter.InspectSession(result.HeadersJson).ExpiresAtUtc);
    }

    [Fact]
    public void ACmdCurlIsImportedAsGet()
    {
        // The cmd form uses a caret for continuation and double quotes. With no --data-raw the
        // method is GET and the body is empty, the host header is removed, and without a bearer
        // token there is no expiry.
        var result = PvsCurlImporter.Parse(
            "curl \"https://pvs.example/api/payments/search?limit=20\" ^\n" +
            "  -H \"x-token: abc\" ^\n" +
            "  -H \"host: pvs.example\"");

        Assert.Equal("https://pvs.example/api/payments/get-payments_activity?limit={limit}", result.ActivityUrl);
        Assert.Equal("GET", result.HttpMethod);
        Assert.Equal("", result.BodyJson);
        Assert.Equal("abc", (string)JObject.Parse(result.HeadersJson)["x-token"]);
        Assert.Null(JObject.Parse(result.HeadersJson)["host"]);
        Assert.Null(result.Session.ExpiresAtUtc);
    }

    [Fact]
    public void ACurlWithoutTextOrUrlIsRefused()
    {
        // Blank input, or a command with no URL, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => PvsCurlImporter.Parse("  "));
        Assert.Throws<ArgumentException>(() => PvsCurlImporter.Parse("curl -H 'accept: application/json'"));
    }
}
