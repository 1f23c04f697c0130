/*
 * Tests ServerCatalogService paging and filtering, ServerMapUriBuilder's map links and
 * PipeMessage's length check. The paged fake serves whatever slice the limit and offset ask for,
 * so the tests can check how many pages the catalog fetches, the progress it reports and when it
 * reuses its cache.
 */
using System.Globalization;
using System.Text.Json;
using DravoRio.Core.Catalog;
using DravoRio.Shared.Constants;
using DravoRio.Shared.Contracts;
using DravoRio.Shared.Models;

namespace DravoRio.Tests.Core;

public class CatalogTests
{
    /// <summary>A catalog of `total` servers served in pages of the requested limit.</summary>
    private static FakeHandler Pages(int total) => new(request =>
    {
        var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri!.Query);
        var offset = int.Parse(query["offset"]!);
        // Clamped so an offset past the end gives an empty page rather than a negative count; with
        // total 2500, limit 1000 and offset 2000 the count is 500.
        var count = Math.Clamp(total - offset, 0, int.Parse(query["limit"]!));
        var servers = Enumerable.Range(offset, count).Select(i => new VpnServer { Id = $"s{i}" });
        return FakeHandler.Json(JsonSerializer.Serialize(new ServerResponse(servers.ToList(), total), JsonSerializerOptions.Web));
    });

    [Fact]
    public async Task LoadPagesToTheTotalWithProgressAndKeepsItsCacheUnlessForced()
    {
        var handler = Pages(2500);
        var catalog = new ServerCatalogService(Api.Create(handler));
        List<(int, int)> progress = [];
        catalog.ProgressChanged += (loaded, total) => progress.Add((loaded, total));

        // The expected 2400 is below the real 2500, yet all 2500 servers are loaded in pages of
        // 1000, 1000 and 500, so paging follows the total the responses report.
        await catalog.LoadAsync(forceRefresh: false, expectedTotal: 2400);

        Assert.Equal(2500, catalog.Servers.Count);
        Assert.Equal("s2499", catalog.Servers[^1].Id);
        Assert.Equal([(1000, 2500), (2000, 2500), (2500, 2500)], progress);
        Assert.Equal("?limit=1000&offset=2000", handler.Sent[2].Request.RequestUri!.Query);

        // A second load without force reuses the cache and sends nothing; the forced load fetches
        // all three pages again.
        await catalog.LoadAsync(forceRefresh: false, expectedTotal: 2500);
        Assert.Equal(3, handler.Sent.Count);
        await catalog.LoadAsync(forceRefresh: true, expectedTotal: 2500);
        Assert.Equal(6, handler.Sent.Count);
    }

    [Fact]
    public async Task LoadStopsAtTheWholeTotal()
    {
        var handler = Pages(2000);
        var catalog = new ServerCatalogService(Api.Create(handler));

        // With 2000 servers the second full page reaches the reported total, so loading stops
        // after two requests instead of asking for an empty third page.
        await catalog.LoadAsync(forceRefresh: false, expectedTotal: 0);

        Assert.Equal(2000, catalog.Servers.Count);
        Assert.Equal(2, handler.Sent.Count);
    }

    /// <summary>
    /// Search matches name, city, country name, hostname or IP regardless of case; a blank search,
    /// country or city adds no filter; the protocol also matches regardless of case.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, "UDP", "de1,de2,fr1")]
    [InlineData(null, null, null, "tcp", "de3")]
    [InlineData(null, "de", null, "udp", "de1,de2")]
    [InlineData(" ", "DE", "munich", "udp", "de2")]
    [InlineData("berLIN", "", "", "udp", "de1")]
    [InlineData("france", null, null, "udp", "fr1")]
    [InlineData("fr1.vpn", null, null, "udp", "fr1")]
    [InlineData("10.0.0.2", null, null, "udp", "de2")]
    [InlineData("Alpha", null, null, "udp", "de1")]
    public async Task FilterAppliesEachCriterion(string? search, string? country, string? city, string protocol, string expected)
    {
        var page = FakeHandler.Json("""
            {"total":4,"servers":[
              {"id":"de1","name":"Alpha","countryCode":"DE","countryName":"Germany","city":"Berlin","protocol":"udp","ip":"10.0.0.1"},
              {"id":"de2","countryCode":"DE","countryName":"Germany","city":"Munich","protocol":"udp","ip":"10.0.0.2"},
              {"id":"de3","countryCode":"DE","countryName":"Germany","city":"Berlin","protocol":"TCP"},
              {"id":"fr1","countryCode":"FR","countryName":"France","city":"Paris","protocol":"udp","hostname":"fr1.vpn.example"}]}
            """);
        var catalog = new ServerCatalogService(Api.Create(new FakeHandler(_ => page)));
        await catalog.LoadAsync(false, 4);

        Assert.Equal(expected, string.Join(',', catalog.Filter(search, country, city, protocol).Select(server => server.Id)));
    }

    [Fact]
    public void MapUrisUseTheInvariantCultureAndNeedCoordinates()
    {
        var culture = CultureInfo.CurrentCulture;
        // German formatting writes decimals with a comma, so the dots in the expected text show
        // that the builder uses the invariant culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var server = new VpnServer { Id = "x", Latitude = 52.5, Longitude = 13.25 };

            // The box spans 0.05 degrees each side of the marker: longitude 13.25 gives 13.2 to
            // 13.3 and latitude 52.5 gives 52.45 to 52.55.
            Assert.Equal("https://www.openstreetmap.org/export/embed.html?bbox=13.2,52.45,13.3,52.55&layer=mapnik&marker=52.5,13.25",
                ServerMapUriBuilder.CreateEmbedUri(server)!.AbsoluteUri);
            Assert.Equal("https://www.openstreetmap.org/?mlat=52.5&mlon=13.25#map=12/52.5/13.25",
                ServerMapUriBuilder.CreateOpenMapUri(server)!.AbsoluteUri);
            Assert.Equal("52.5000, 13.2500", server.CoordinateLine);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // A latitude of 95 is outside -90 to 90, so this server counts as having no coordinates.
        var withoutCoordinates = new VpnServer { Id = "x", Latitude = 95, Longitude = 10 };
        Assert.Null(ServerMapUriBuilder.CreateEmbedUri(withoutCoordinates));
        Assert.Null(ServerMapUriBuilder.CreateOpenMapUri(withoutCoordinates));
        Assert.Null(ServerMapUriBuilder.CreateOpenMapUri(null));
        Assert.Null(withoutCoordinates.CoordinateLine);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(AppConstants.MaxPipeMessageBytes + 1)]
    public async Task PipeMessageRefusesAZeroOrOversizedLength(int length)
    {
        // A four-byte length prefix in the platform's byte order followed by eight body bytes; a
        // zero length, or one just past the limit, must be refused with IOException.
        var stream = new MemoryStream([.. BitConverter.GetBytes(length), .. new byte[8]]);

        await Assert.ThrowsAsync<IOException>(() => PipeMessage.ReadAsync<VpnResponse>(stream));
    }
}
