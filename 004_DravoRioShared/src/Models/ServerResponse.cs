namespace DravoRio.Shared.Models;

/// <summary>One page of servers; Total counts the whole catalog for the query.</summary>
public sealed record ServerResponse(IReadOnlyList<VpnServer> Servers, int Total);
