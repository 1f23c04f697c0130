namespace DravoRio.Shared.Models;

public sealed record CountryOption(string CountryCode, string CountryName, int Total);
