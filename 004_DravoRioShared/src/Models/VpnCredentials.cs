namespace DravoRio.Shared.Models;

public sealed record VpnCredentials(string Username, string Password);
