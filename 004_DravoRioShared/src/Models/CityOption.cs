namespace DravoRio.Shared.Models;

public sealed record CityOption(string City, string CountryCode, string CountryName, int Total);
