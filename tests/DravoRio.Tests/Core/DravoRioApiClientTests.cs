/*
 * Checks the API client's requests and errors against a FakeHandler that records each request and
 * its body. The tests cover endpoint paths, JSON bodies, bearer headers and query strings, and the
 * mapping of failure statuses to messages. They also cover the OpenVPN profile, which must come
 * from the API origin and be neither empty nor oversized. When a test passes no token store, the
 * assertions expect the bearer token tok.
 */
using System.Net;
using DravoRio.Core.Api;
using DravoRio.Shared.Models;

namespace DravoRio.Tests.Core;

public class DravoRioApiClientTests
{
    [Fact]
    public async Task SignInAndRegisterPostTheCredentialsAndReturnTheToken()
    {
        var handler = new FakeHandler(_ => FakeHandler.Json("""{"token":"abc"}"""));
        var api = Api.Create(handler, new MemoryTokenStore());

        // Sign-in sends the email exactly as given, leading space and capitals included, unlike
        // the password reset, which trims and lower-cases it.
        Assert.Equal("abc", (await api.LoginAsync(" A@B.com", "pw")).Token);
        Assert.Equal("abc", (await api.RegisterAsync("a@b.com", "pw")).Token);

        Assert.Equal("https://api.vpnservice.example/v1/auth/login", handler.Sent[0].Request.RequestUri!.ToString());
        Assert.Equal("""{"email":" A@B.com","password":"pw"}""", handler.Sent[0].Body);
        // Sign-in and registration go out with no Authorization header.
        Assert.Null(handler.Sent[0].Request.Headers.Authorization);
        Assert.EndsWith("v1/auth/register", handler.Sent[1].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task PasswordResetTrimsAndLowerCasesTheEmail()
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NoContent));
        await Api.Create(handler).RequestPasswordResetAsync("  Someone@Example.COM ");

        Assert.EndsWith("v1/auth/forgot-password", handler.Sent[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal("""{"email":"someone@example.com"}""", handler.Sent[0].Body);
    }

    [Fact]
    public async Task SubscriptionAndBillingCallsCarryTheBearerToken()
    {
        // Routes by path; the checkout and portal calls both fall to the default case and share
        // one URL response.
        var handler = new FakeHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/v1/auth/me" => FakeHandler.Json("""{"email":"a@b.com"}"""),
            "/v1/subscription/status" => FakeHandler.Json(
                """{"active":true,"plan":"Monthly","expiresAt":"2027-01-01","hasStripeBilling":true,"trialEligible":false}"""),
            "/v1/billing/start-trial" => new HttpResponseMessage(HttpStatusCode.NoContent),
            _ => FakeHandler.Json("""{"url":"https://pay.example/s"}""")
        });
        var api = Api.Create(handler);

        Assert.Equal("a@b.com", (await api.GetCurrentUserAsync()).Email);
        Assert.Equal(new SubscriptionStatus(true, "Monthly", "2027-01-01", true, false), await api.GetSubscriptionStatusAsync());
        await api.StartTrialAsync();
        Assert.Equal("https://pay.example/s", (await api.CreateCheckoutSessionAsync(BillingPlan.Annual)).Url);
        Assert.Equal("https://pay.example/s", (await api.CreatePortalSessionAsync()).Url);

        // All five requests carry the bearer token, including the start-trial call, whose 204
        // reply has no body.
        Assert.All(handler.Sent, sent => Assert.Equal("Bearer tok", sent.Request.Headers.Authorization!.ToString()));
        // The plan enum is written as a lower-case string, so Annual becomes annual.
        Assert.Equal("""{"plan":"annual"}""", handler.Sent[3].Body);
        Assert.EndsWith("v1/billing/portal-session", handler.Sent[4].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task AuthenticatedCallWithoutATokenSendsNothing()
    {
        var handler = new FakeHandler(_ => FakeHandler.Json("{}"));
        // A store holding only whitespace counts as no token: the client throws a 401
        // TalbetecApiException itself and sends nothing.
        var api = Api.Create(handler, new MemoryTokenStore(" "));

        var error = await Assert.ThrowsAsync<TalbetecApiException>(() => api.GetVpnCredentialsAsync());

        Assert.Equal("Sign in is required.", error.Message);
        Assert.Equal(401, error.StatusCode);
        Assert.Empty(handler.Sent);
    }

    /// <summary>
    /// 401 and 403 share one message, 404 and 429 have their own, and any other status, such as
    /// 500, gets a generic message naming the code; the server's error text in the body never
    /// becomes the message.
    /// </summary>
    [Theory]
    [InlineData(401, "Authentication failed or the subscription is not authorized.")]
    [InlineData(403, "Authentication failed or the subscription is not authorized.")]
    [InlineData(404, "The requested DravoRio resource was not found.")]
    [InlineData(429, "The DravoRio API rate limit was reached. Try again shortly.")]
    [InlineData(500, "The DravoRio API request failed with HTTP 500.")]
    public async Task FailureStatusesMapToTheirMessages(int status, string message)
    {
        var handler = new FakeHandler(_ => FakeHandler.Json("""{"error":"server text"}""", (HttpStatusCode)status));

        var error = await Assert.ThrowsAsync<TalbetecApiException>(() => Api.Create(handler).DeleteAccountAsync());

        Assert.Equal(message, error.Message);
        Assert.Equal(status, error.StatusCode);
    }

    [Fact]
    public async Task CatalogCallsBuildTheirQueries()
    {
        var handler = new FakeHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/v1/public/countries" => FakeHandler.Json("""[{"countryCode":"DE","countryName":"Germany","total":3}]"""),
            "/v1/public/cities" => FakeHandler.Json("""[{"city":"Berlin","countryCode":"DE","countryName":"Germany","total":3}]"""),
            _ => FakeHandler.Json("""{"servers":[{"id":"de-1","countryCode":"DE","protocol":"udp"}],"total":3}""")
        });
        var api = Api.Create(handler, new MemoryTokenStore());

        Assert.Equal(new CountryOption("DE", "Germany", 3), Assert.Single(await api.GetCountriesAsync()));
        Assert.Equal("Berlin", Assert.Single(await api.GetCitiesAsync("D E")).City);
        // Out-of-range paging is clamped, limit 0 to 1 and offset -4 to 0; filter values are
        // escaped, a space becoming %20, and the protocol is lower-cased.
        var page = await api.GetServersAsync("DE", "Bad Ems", "TCP", limit: 0, offset: -4);
        // Protocol All adds no protocol filter, and a limit of 5000 is capped at 1000.
        await api.GetServersAsync(protocol: "All", limit: 5000, offset: 2000);

        Assert.Equal(3, page.Total);
        Assert.Equal("de-1", Assert.Single(page.Servers).Id);
        // Request 1 is the cities call, which escapes the country value instead of trimming or
        // dropping its space.
        Assert.Equal("?country=D%20E", handler.Sent[1].Request.RequestUri!.Query);
        // Paging parameters come first, then country, city and protocol in that order.
        Assert.Equal("?limit=1&offset=0&country=DE&city=Bad%20Ems&protocol=tcp", handler.Sent[2].Request.RequestUri!.Query);
        Assert.Equal("?limit=1000&offset=2000", handler.Sent[3].Request.RequestUri!.Query);
    }

    [Fact]
    public async Task JsonNullBodyIsRefused()
    {
        // The literal JSON null yields no object, which the client refuses as an empty response.
        var handler = new FakeHandler(_ => FakeHandler.Json("null"));

        var error = await Assert.ThrowsAsync<TalbetecApiException>(() => Api.Create(handler).GetVpnCredentialsAsync());

        Assert.Equal("The API returned an empty response.", error.Message);
    }

    [Fact]
    public async Task CredentialsAreRead()
    {
        var handler = new FakeHandler(_ => FakeHandler.Json("""{"username":"u1","password":"p1"}"""));

        Assert.Equal(new VpnCredentials("u1", "p1"), await Api.Create(handler).GetVpnCredentialsAsync());
        Assert.EndsWith("v1/vpn/credentials", handler.Sent[0].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task AccountDeletionPostsWithTheToken()
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NoContent));

        await Api.Create(handler).DeleteAccountAsync();

        // Deletion is sent as a POST, and a 204 with no body counts as success.
        Assert.Equal(HttpMethod.Post, handler.Sent[0].Request.Method);
        Assert.EndsWith("v1/account/delete", handler.Sent[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer tok", handler.Sent[0].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task ProfileIsFetchedFromTheConfigsEndpointOrARelativeConfigUrl()
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage { Content = new StringContent("client\nremote 1.2.3.4\n") });
        var api = Api.Create(handler);

        // Without a config URL the profile comes from the configs endpoint with the server id
        // escaped, so a space becomes %20.
        Assert.StartsWith("client", await api.GetOpenVpnProfileAsync(new VpnServer { Id = "de 1" }));
        // A relative config URL is trimmed and resolved against the API base, and the request
        // still carries the bearer token.
        await api.GetOpenVpnProfileAsync(new VpnServer { Id = "x", ConfigUrl = " /v1/configs/custom.ovpn " });

        Assert.Equal("https://api.vpnservice.example/v1/configs/de%201", handler.Sent[0].Request.RequestUri!.AbsoluteUri);
        Assert.Equal("https://api.vpnservice.example/v1/configs/custom.ovpn", handler.Sent[1].Request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer tok", handler.Sent[1].Request.Headers.Authorization!.ToString());
    }

    /// <summary>
    /// Each URL differs from the API origin in one part, the host, scheme, port or user info, and
    /// any one of these refuses it before a request is sent.
    /// </summary>
    [Theory]
    [InlineData("https://evil.example/p.ovpn")]
    [InlineData("http://api.vpnservice.example/p.ovpn")]
    [InlineData("https://api.vpnservice.example:8443/p.ovpn")]
    [InlineData("https://user@api.vpnservice.example/p.ovpn")]
    public async Task OffOriginConfigUrlIsRefusedBeforeAnyRequest(string configUrl)
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage { Content = new StringContent("client") });

        var error = await Assert.ThrowsAsync<TalbetecApiException>(() =>
            Api.Create(handler).GetOpenVpnProfileAsync(new VpnServer { Id = "x", ConfigUrl = configUrl }));

        Assert.Contains("outside the trusted DravoRio API origin", error.Message);
        Assert.Empty(handler.Sent);
    }

    [Fact]
    public async Task ProfileRedirectedOffOriginIsRefused()
    {
        // A response's RequestMessage holds the request that produced it, which after a redirect
        // carries the final URL; here it points off origin, and the origin error wins over the 404
        // status.
        var handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)
        {
            RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://cdn.example/p.ovpn")
        });

        var error = await Assert.ThrowsAsync<TalbetecApiException>(() =>
            Api.Create(handler).GetOpenVpnProfileAsync(new VpnServer { Id = "x" }));

        Assert.Equal("The configuration response was rejected because it came from outside the trusted DravoRio API origin.", error.Message);
    }

    [Theory]
    [InlineData(" \n", "The API returned an empty OpenVPN profile.")]
    [InlineData(null, "The OpenVPN profile exceeds the permitted size.")]
    public async Task EmptyAndOversizedProfilesAreRefused(string? body, string message)
    {
        // A body of only whitespace counts as empty; the oversized case is 2 * 1024 * 1024 + 1 =
        // 2,097,153 ASCII bytes, one byte past 2 MiB.
        var handler = new FakeHandler(_ => new HttpResponseMessage
        {
            Content = new StringContent(body ?? new string('a', 2 * 1024 * 1024 + 1))
        });

        var error = await Assert.ThrowsAsync<TalbetecApiException>(() =>
            Api.Create(handler).GetOpenVpnProfileAsync(new VpnServer { Id = "x" }));

        Assert.Equal(message, error.Message);
    }
}
