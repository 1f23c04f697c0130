namespace DravoRio.Shared.Models;

public sealed record AuthResponse(string Token);
