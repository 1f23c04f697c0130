namespace DravoRio.Shared.Models;

public sealed record CurrentUserResponse(string Email);
