/*
 * Async store for the bearer token, whose GetAsync returns null when none is present.
 */
namespace DravoRio.Core.Auth;

public interface ITokenStore
{
    Task<string?> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(string token, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
