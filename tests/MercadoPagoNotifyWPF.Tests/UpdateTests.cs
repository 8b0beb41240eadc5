/*
 * Checks UpdateChecker and PosterUpdateChecker against manifests served by LocalServer.
 * UpdateChecker compares the manifest version with the version of the assembly that holds it and
 * returns the download URL. PosterUpdateChecker builds a signature and a summary from the app,
 * database and content sections. Failures come back as data, an Error text or a null result,
 * rather than as exceptions.
 */
using System.Threading.Tasks;
using Xunit;

namespace MercadoPagoNotifyWPF.Tests;

public class UpdateTests
{
    [Fact]
    public async Task ANewerVersionIsAnUpdateWithItsDownload()
    {
        // When the manifest has both an app section and top-level fields, the app section wins, so
        // 99.1 and its setup URL are chosen over 0.1.
        using var server = new LocalServer(200, "{\"app\":{\"version\":\"99.1\",\"url\":\"https://updates.example/setup-99.1.exe\"},\"version\":\"0.1\",\"url\":\"https://updates.example/old.exe\"}");
        var info = await UpdateChecker.CheckAsync(server.Url);

        Assert.Null(info.Error);
        Assert.True(info.HasUpdate);
        Assert.Equal("99.1", info.Version);
        Assert.Equal("https://updates.example/setup-99.1.exe", info.DownloadUrl);
    }

    [Fact]
    public async Task TheSameVersionAtTopLevelIsNoUpdate()
    {
        // The manifest repeats the checker's own assembly version, so equal versions must not
        // count as an update, while the version and URL are still returned.
        string current = typeof(UpdateChecker).Assembly.GetName().Version.ToString();
        using var server = new LocalServer(200, "{\"version\":\"" + current + "\",\"url\":\"https://updates.example/setup.exe\"}");
        var info = await UpdateChecker.CheckAsync(server.Url);

        Assert.Null(info.Error);
        Assert.False(info.HasUpdate);
        Assert.Equal(current, info.Version);
        Assert.Equal("https://updates.example/setup.exe", info.DownloadUrl);
    }

    [Fact]
    public async Task AFailureComesBackAsAnError()
    {
        using var badJson = new LocalServer(200, "<html>no</html>");
        // Nothing listens on a fresh free port, so this call fails to connect, and the HTML body
        // fails to parse. Both must set Error. For the same bad body the poster checker returns
        // null.
        var unreachable = await UpdateChecker.CheckAsync("http://127.0.0.1:" + LocalServer.FreePort() + "/update.json");
        var invalid = await UpdateChecker.CheckAsync(badJson.Url);

        Assert.False(string.IsNullOrWhiteSpace(unreachable.Error));
        Assert.False(unreachable.HasUpdate);
        Assert.False(string.IsNullOrWhiteSpace(invalid.Error));
        Assert.Null(await PosterUpdateChecker.CheckAsync(badJson.Url));
    }

    [Fact]
    public async Task ThePosterSignatureAndSummaryFollowTheManifest()
    {
        using var contentSummary = new LocalServer(200, "{\"app\":{\"version\":\"1.2\",\"summary\":\" \"},\"database\":{\"version\":\"3\",\"summary\":\"Base nueva\"},\"content\":{\"version\":\"7\",\"summary\":\"Carteles nuevos\"},\"last_update\":\"2026-12-01\"}");
        using var appSummary = new LocalServer(200, "{\"app\":{\"version\":\"1.2\",\"summary\":\"Mejoras\"},\"content\":{\"summary\":\"Carteles nuevos\"}}");
        using var noSummary = new LocalServer(200, "{\"version\":\"1.3\"}");

        var content = await PosterUpdateChecker.CheckAsync(contentSummary.Url);
        var app = await PosterUpdateChecker.CheckAsync(appSummary.Url);
        var none = await PosterUpdateChecker.CheckAsync(noSummary.Url);

        // The signature joins the app, database and content versions in that order. A non-blank
        // app summary wins over content, and when the app summary is blank the content summary is
        // used. With no sections, the top-level version fills APP, the missing versions stay
        // empty, and a default Spanish sentence is built from the same three values.
        Assert.Equal("APP 1.2 | DB 3 | POSTER 7", content.Signature);
        Assert.Equal("Carteles nuevos", content.Summary);
        Assert.Equal("2026-12-01", content.LastUpdate);
        Assert.Equal("Mejoras", app.Summary);
        Assert.Equal("APP 1.3 | DB  | POSTER ", none.Signature);
        Assert.Equal("Actualizacion PostEr aplicacion 1.3, base de datos  y contenido .", none.Summary);
    }
}
