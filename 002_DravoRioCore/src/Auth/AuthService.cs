/*
 * Keeps the signed-in session. LoginAsync and RegisterAsync save the token the API returns in the
 * token store, set Email, then fetch the subscription; RestoreAsync refills Email and Subscription
 * from an already stored token. LogoutAsync clears the stored token and both properties, and
 * RestoreAsync calls it when the API answers 401 or 403.
 */
using DravoRio.Core.Api;
using DravoRio.Shared.Models;

namespace DravoRio.Core.Auth;

/// <summary>
/// The signed-in session: the token lives in the token store, the email and subscription here.
/// </summary>
public sealed class AuthService(DravoRioApiClient api, ITokenStore tokenStore)
{
    public string? Email { get; private set; }

    public SubscriptionStatus? Subscription { get; private set; }

    /// <summary>
    /// False without a stored token, or when the API rejects it (401/403): the dead token is then
    /// cleared. Any other failure reaches the caller.
    /// </summary>
    public async Task<bool> RestoreAsync(CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only token counts as no session, so no API call is made.
        if (string.IsNullOrWhiteSpace(await tokenStore.GetAsync(cancellationToken)))
        {
            return false;
        }

        try
        {
            Email = (await api.GetCurrentUserAsync(cancellationToken)).Email;
            // If this call fails with any other status, Email has already been updated while
            // Subscription keeps its previous value.
            Subscription = await api.GetSubscriptionStatusAsync(cancellationToken);
            return true;
        }
        catch (TalbetecApiException exception) when (exception.StatusCode is 401 or 403)
        {
            await LogoutAsync(cancellationToken);
            return false;
        }
    }

    public async Task LoginAsync(string email, string password, CancellationToken cancellationToken = default)
        => await StartSessionAsync(email, await api.LoginAsync(email, password, cancellationToken), cancellationToken);

    public async Task RegisterAsync(string email, string password, CancellationToken cancellationToken = default)
        => await StartSessionAsync(email, await api.RegisterAsync(email, password, cancellationToken), cancellationToken);

    public async Task RefreshSubscriptionAsync(CancellationToken cancellationToken = default)
        => Subscription = await api.GetSubscriptionStatusAsync(cancellationToken);

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        await tokenStore.ClearAsync(cancellationToken);
        Email = null;
        Subscription = null;
    }

    private async Task StartSessionAsync(string email, AuthResponse response, CancellationToken cancellationToken)
    {
        // If the subscription fetch below throws, the saved token and Email stay set.
        await tokenStore.SaveAsync(response.Token, cancellationToken);
        Email = email;
        await RefreshSubscriptionAsync(cancellationToken);
    }
}
