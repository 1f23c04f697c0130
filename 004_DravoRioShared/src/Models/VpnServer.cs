using System.Globalization;

namespace DravoRio.Shared.Models;

public sealed record VpnServer
{
    public string Id { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string? ConfigUrl { get; init; }
    public string CountryCode { get; init; } = string.Empty;
    public string? CountryName { get; init; }
    public string? City { get; init; }
    public string? Region { get; init; }
    public string Protocol { get; init; } = "udp";
    public string? Hostname { get; init; }
    public string? Ip { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }

    /// <summary>NaN and out-of-range values fail these comparisons, so they count as missing.</summary>
    public bool HasCoordinates =>
        Latitude is >= -90 and <= 90 && Longitude is >= -180 and <= 180;

    public string DisplayName => FirstNonBlank(Name, Hostname, Id);

    public string DisplayCountry => FirstNonBlank(CountryName, CountryCode, "Unknown");

    public string DisplayCity => FirstNonBlank(City, "Unknown");

    public string DisplayRegion => FirstNonBlank(Region, "Unknown");

    public string? CoordinateLine => HasCoordinates
        ? string.Create(CultureInfo.InvariantCulture, $"{Latitude:0.0000}, {Longitude:0.0000}")
        : null;

    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
