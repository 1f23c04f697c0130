using System.Globalization;
using DravoRio.Shared.Models;

namespace DravoRio.Core.Catalog;

/// <summary>OpenStreetMap addresses for a server's location, numbers in the invariant culture.</summary>
public static class ServerMapUriBuilder
{
    private const double BoxHalfSize = 0.05;

    /// <summary>The embed page that MainWindow's WebView allow-list lets through.</summary>
    public static Uri? CreateEmbedUri(VpnServer server)
    {
        if (!server.HasCoordinates)
        {
            return null;
        }

        double latitude = server.Latitude!.Value, longitude = server.Longitude!.Value;
        return new Uri(string.Create(CultureInfo.InvariantCulture,
            $"https://www.openstreetmap.org/export/embed.html?bbox={Math.Max(-180, longitude - BoxHalfSize)},{Math.Max(-90, latitude - BoxHalfSize)},{Math.Min(180, longitude + BoxHalfSize)},{Math.Min(90, latitude + BoxHalfSize)}&layer=mapnik&marker={latitude},{longitude}"));
    }

    public static Uri? CreateOpenMapUri(VpnServer? server)
    {
        if (server?.HasCoordinates != true)
        {
            return null;
        }

        double latitude = server.Latitude!.Value, longitude = server.Longitude!.Value;
        return new Uri(string.Create(CultureInfo.InvariantCulture,
            $"https://www.openstreetmap.org/?mlat={latitude}&mlon={longitude}#map=12/{latitude}/{longitude}"));
    }
}
