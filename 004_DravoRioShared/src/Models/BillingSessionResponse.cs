namespace DravoRio.Shared.Models;

public sealed record BillingSessionResponse(string Url);
