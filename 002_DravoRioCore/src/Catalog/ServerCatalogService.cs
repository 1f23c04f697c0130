using DravoRio.Core.Api;
using DravoRio.Shared.Models;

namespace DravoRio.Core.Catalog;

/// <summary>The whole server catalog, loaded page by page and filtered locally.</summary>
public sealed class ServerCatalogService(DravoRioApiClient api)
{
    private const int PageSize = 1000;
    private bool loaded;

    /// <summary>Raised after each page with the servers loaded so far and the expected total.</summary>
    public event Action<int, int>? ProgressChanged;

    public IReadOnlyList<VpnServer> Servers { get; private set; } = [];

    /// <summary>
    /// Keeps the loaded catalog unless forced. Servers is replaced only once every page is in, so
    /// a failed load keeps the previous catalog.
    /// </summary>
    public async Task LoadAsync(bool forceRefresh, int expectedTotal, CancellationToken cancellationToken = default)
    {
        if (loaded && !forceRefresh)
        {
            return;
        }

        List<VpnServer> servers = [];
        while (true)
        {
            var page = await api.GetServersAsync(limit: PageSize, offset: servers.Count, cancellationToken: cancellationToken);
            servers.AddRange(page.Servers);
            var total = page.Total > 0 ? page.Total : expectedTotal;
            ProgressChanged?.Invoke(servers.Count, total);
            if (page.Servers.Count < PageSize || servers.Count >= total)
            {
                break;
            }
        }

        Servers = servers;
        loaded = true;
    }

    /// <summary>Blank criteria match every server; all comparisons ignore case.</summary>
    public IReadOnlyList<VpnServer> Filter(string? search, string? countryCode, string? city, string? protocol)
    {
        var term = search?.Trim();
        return Servers.Where(server =>
                (string.IsNullOrWhiteSpace(protocol) || server.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(countryCode) || server.CountryCode.Equals(countryCode, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(city) || string.Equals(server.City, city, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(term)
                    || new[] { server.DisplayName, server.DisplayCountry, server.City, server.Hostname, server.Ip }
                        .Any(field => field?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)))
            .ToList();
    }
}
