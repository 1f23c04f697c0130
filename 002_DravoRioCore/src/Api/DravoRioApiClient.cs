/*
 * Wraps a REST API over one shared HttpClient. Each public method names an endpoint and whether it
 * needs a bearer token, then hands off to GetJsonAsync, PostJsonAsync, PostAsync or a direct send.
 * Every request is built by CreateRequestAsync, which adds a JSON Accept header and, when asked,
 * reads the token from the token store. Every response goes through EnsureSuccessAsync, which
 * turns any non-success status into a TalbetecApiException carrying that status. Relative paths
 * resolve against BaseAddress, which the constructor fills in only when it is unset.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DravoRio.Core.Auth;
using DravoRio.Shared.Constants;
using DravoRio.Shared.Models;

namespace DravoRio.Core.Api;

public sealed class DravoRioApiClient
{
    /// <summary>
    /// The constructor changes BaseAddress and Timeout on this instance, so every other holder of
    /// the same HttpClient sees those values too.
    /// </summary>
    private readonly HttpClient httpClient;
    private readonly ITokenStore tokenStore;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, for both request
    /// bodies and response parsing.
    /// </summary>
    private readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    public DravoRioApiClient(HttpClient httpClient, ITokenStore tokenStore)
    {
        this.httpClient = httpClient;
        this.tokenStore = tokenStore;
        // ??= keeps a base address the caller already set; only an unset one falls back to
        // AppConstants.ApiBaseUri.
        this.httpClient.BaseAddress ??= AppConstants.ApiBaseUri;
        this.httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Login and register are sent without a bearer token, and the email goes out exactly as given.
    /// </summary>
    public Task<AuthResponse> LoginAsync(string email, string password,
        CancellationToken cancellationToken = default)
        => PostJsonAsync<AuthResponse>("v1/auth/login", new { email, password }, false, cancellationToken);

    public Task<AuthResponse> RegisterAsync(string email, string password,
        CancellationToken cancellationToken = default)
        => PostJsonAsync<AuthResponse>("v1/auth/register", new { email, password }, false, cancellationToken);

    public async Task RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default)
    {
        using var request = await CreateRequestAsync(HttpMethod.Post, "v1/auth/forgot-password", false, cancellationToken);
        request.Content = JsonContent.Create(new { email = email.Trim().ToLowerInvariant() }, options: json);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public Task<SubscriptionStatus> GetSubscriptionStatusAsync(CancellationToken cancellationToken = default)
        => GetJsonAsync<SubscriptionStatus>("v1/subscription/status", true, cancellationToken);

    public Task StartTrialAsync(CancellationToken cancellationToken = default)
        => PostAsync("v1/billing/start-trial", new { }, true, cancellationToken);

    public Task<BillingSessionResponse> CreateCheckoutSessionAsync(
        BillingPlan plan,
        CancellationToken cancellationToken = default)
        => PostJsonAsync<BillingSessionResponse>("v1/billing/checkout-session",
            new { plan = plan == BillingPlan.Monthly ? "monthly" : "annual" }, true, cancellationToken);

    public Task<BillingSessionResponse> CreatePortalSessionAsync(
        CancellationToken cancellationToken = default)
        => PostJsonAsync<BillingSessionResponse>("v1/billing/portal-session",
            new { }, true, cancellationToken);

    public Task<CurrentUserResponse> GetCurrentUserAsync(CancellationToken cancellationToken = default)
        => GetJsonAsync<CurrentUserResponse>("v1/auth/me", true, cancellationToken);

    public Task<IReadOnlyList<CountryOption>> GetCountriesAsync(CancellationToken cancellationToken = default)
        => GetJsonAsync<IReadOnlyList<CountryOption>>("v1/public/countries", false, cancellationToken);

    public Task<IReadOnlyList<CityOption>> GetCitiesAsync(string countryCode, CancellationToken cancellationToken = default)
        => GetJsonAsync<IReadOnlyList<CityOption>>(
            $"v1/public/cities?country={Uri.EscapeDataString(countryCode)}", false, cancellationToken);

    public Task<ServerResponse> GetServersAsync(string? country = null, string? city = null,
        string? protocol = null,
        int limit = 1000, int offset = 0, CancellationToken cancellationToken = default)
    {
        // Limit is clamped to 1..1000 and offset floored at 0, so limit 5000 and offset -3 become
        // limit=1000&offset=0.
        var query = new List<string>
        {
            $"limit={Math.Clamp(limit, 1, 1000)}",
            $"offset={Math.Max(0, offset)}"
        };
        if (!string.IsNullOrWhiteSpace(country))
        {
            query.Add("country=" + Uri.EscapeDataString(country));
        }
        if (!string.IsNullOrWhiteSpace(city))
        {
            query.Add("city=" + Uri.EscapeDataString(city));
        }
        // A blank protocol, or "all" in any case, omits the filter, while any other value is
        // lower-cased, so "UDP" becomes protocol=udp.
        if (!string.IsNullOrWhiteSpace(protocol)
            && !protocol.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            query.Add("protocol=" + Uri.EscapeDataString(protocol.ToLowerInvariant()));
        }

        return GetJsonAsync<ServerResponse>("v1/public/servers?" + string.Join('&', query), false, cancellationToken);
    }

    public async Task<string> GetOpenVpnProfileAsync(VpnServer server, CancellationToken cancellationToken = default)
    {
        Uri uri;
        if (!string.IsNullOrWhiteSpace(server.ConfigUrl))
        {
            // A relative ConfigUrl resolves against BaseAddress, but an absolute one replaces it
            // entirely, which is why the origin check follows.
            if (!Uri.TryCreate(httpClient.BaseAddress, server.ConfigUrl.Trim(), out uri!))
            {
                throw new TalbetecApiException(
                    "The server returned an invalid configuration URL.");
            }

            if (!IsTrustedProfileOrigin(uri))
            {
                throw new TalbetecApiException(
                    "The configuration URL was rejected because it is outside the trusted DravoRio API origin.");
            }
        }
        else
        {
            // The id is escaped so that characters such as '/' stay inside a single path segment.
            uri = new Uri(httpClient.BaseAddress!,
                $"v1/configs/{Uri.EscapeDataString(server.Id)}");
        }

        using var request = await CreateRequestAsync(HttpMethod.Get, uri, true, cancellationToken);
        // ResponseHeadersRead returns before the body is read, so the origin check below runs
        // before any content is consumed.
        using var response = await httpClient.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // After the handler follows redirects, RequestMessage.RequestUri holds the final address,
        // so the origin is checked again here.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null || !IsTrustedProfileOrigin(finalUri))
        {
            throw new TalbetecApiException(
                "The configuration response was rejected because it came from outside the trusted DravoRio API origin.");
        }

        await EnsureSuccessAsync(response, cancellationToken);
        var profile = await response.Content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(profile))
        {
            throw new TalbetecApiException("The API returned an empty OpenVPN profile.");
        }
        // The size is counted in UTF-8 bytes, not characters, and the whole body has already been
        // read into memory at this point.
        if (System.Text.Encoding.UTF8.GetByteCount(profile) > AppConstants.MaxProfileBytes)
        {
            throw new TalbetecApiException("The OpenVPN profile exceeds the permitted size.");
        }

        return profile;
    }

    private bool IsTrustedProfileOrigin(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        && uri.Host.Equals(httpClient.BaseAddress!.Host, StringComparison.OrdinalIgnoreCase)
        && uri.Port == httpClient.BaseAddress.Port
        && string.IsNullOrEmpty(uri.UserInfo);

    public Task<VpnCredentials> GetVpnCredentialsAsync(CancellationToken cancellationToken = default)
        => GetJsonAsync<VpnCredentials>("v1/vpn/credentials", true, cancellationToken);

    public async Task DeleteAccountAsync(CancellationToken cancellationToken = default)
    {
        using var request = await CreateRequestAsync(HttpMethod.Post, "v1/account/delete",
            true, cancellationToken);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    private async Task<T> GetJsonAsync<T>(string path, bool authenticated,
        CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, path, authenticated, cancellationToken);
        using var response = await httpClient.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A body of JSON null deserialises to null, which becomes an exception here instead of
        // reaching the caller.
        return await response.Content.ReadFromJsonAsync<T>(json, cancellationToken)
            ?? throw new TalbetecApiException("The API returned an empty response.");
    }

    private async Task<T> PostJsonAsync<T>(string path, object body, bool authenticated,
        CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(HttpMethod.Post, path, authenticated, cancellationToken);
        request.Content = JsonContent.Create(body, options: json);
        // The default completion option buffers the whole response before EnsureSuccessAsync runs.
        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(json, cancellationToken)
            ?? throw new TalbetecApiException("The API returned an empty response.");
    }

    private async Task PostAsync(string path, object body, bool authenticated,
        CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(HttpMethod.Post, path, authenticated, cancellationToken);
        request.Content = JsonContent.Create(body, options: json);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Standard Uri joining: with base ".../api/" the path "v1/x" gives ".../api/v1/x", but with
    /// base ".../api" the last segment is replaced, giving ".../v1/x".
    /// </summary>
    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string path,
        bool authenticated, CancellationToken cancellationToken)
        => await CreateRequestAsync(method, new Uri(httpClient.BaseAddress!, path),
            authenticated, cancellationToken);

    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, Uri uri,
        bool authenticated, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, uri);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (authenticated)
        {
            // The token is read fresh for each request, so a save or clear in the store affects
            // the very next call.
            var token = await tokenStore.GetAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(token))
            {
                // The caller never receives this request, so it is disposed here before throwing.
                request.Dispose();
                // Status 401 lets callers treat a missing token like a token the server rejected.
                throw new TalbetecApiException("Sign in is required.", 401);
            }

            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // 401 and 403 share one message, and unlisted codes keep their number in the text, so 500
        // gives "...failed with HTTP 500.".
        var status = (int)response.StatusCode;
        await response.Content.ReadAsStringAsync(cancellationToken);
        var message = status switch
        {
            401 or 403 => "Authentication failed or the subscription is not authorized.",
            404 => "The requested DravoRio resource was not found.",
            429 => "The DravoRio API rate limit was reached. Try again shortly.",
            _ => $"The DravoRio API request failed with HTTP {status}."
        };
        throw new TalbetecApiException(message, status);
    }
}
