/*
 * Exercises AuthService against a scripted backend whose handler records every request. Sign-in
 * and registration store the returned token and load the subscription, and sign-out clears the
 * token, email and subscription. RestoreAsync reuses a stored token and drops it only when the
 * current-user call answers 401 or 403. The recorded requests let the tests count calls and
 * inspect headers.
 */
using System.Net;
using DravoRio.Core.Api;
using DravoRio.Core.Auth;

namespace DravoRio.Tests.Core;

public class AuthServiceTests
{
    /// <summary>
    /// Routes by path: sign-in and register return the token, the current-user call answers with
    /// the given status, and any other path returns an inactive, trial-eligible subscription.
    /// </summary>
    private static FakeHandler Backend(HttpStatusCode meStatus = HttpStatusCode.OK) => new(request => request.RequestUri!.AbsolutePath switch
    {
        "/v1/auth/login" or "/v1/auth/register" => FakeHandler.Json("""{"token":"fresh"}"""),
        "/v1/auth/me" => FakeHandler.Json("""{"email":"me@example.com"}""", meStatus),
        _ => FakeHandler.Json("""{"active":false,"trialEligible":true}""")
    });

    [Fact]
    public async Task SignInStoresTheTokenAndLoadsTheSubscriptionUntilSignOut()
    {
        var tokens = new MemoryTokenStore();
        var handler = Backend();
        var auth = new AuthService(Api.Create(handler, tokens), tokens);

        await auth.LoginAsync("New@Example.com", "pw");

        Assert.Equal("fresh", tokens.Token);
        Assert.Equal("New@Example.com", auth.Email);
        Assert.False(auth.Subscription!.Active);
        // Request 0 is the sign-in and request 1 the subscription load, which must already carry
        // the newly stored token.
        Assert.Equal("Bearer fresh", handler.Sent[1].Request.Headers.Authorization!.ToString());

        await auth.LogoutAsync();
        Assert.Null(tokens.Token);
        Assert.Null(auth.Email);
        Assert.Null(auth.Subscription);

        await auth.RegisterAsync("b@example.com", "pw");
        await auth.RefreshSubscriptionAsync();
        Assert.Equal("fresh", tokens.Token);
        Assert.EndsWith("v1/auth/register", handler.Sent[2].Request.RequestUri!.AbsolutePath);
        // Five requests in all: sign-in and its subscription load, register and its subscription
        // load, then the refresh, so sign-out itself sends nothing.
        Assert.Equal(5, handler.Sent.Count);
    }

    [Fact]
    public async Task RestoreLoadsTheStoredSession()
    {
        var tokens = new MemoryTokenStore("stored");
        var auth = new AuthService(Api.Create(Backend(), tokens), tokens);

        Assert.True(await auth.RestoreAsync());
        Assert.Equal("me@example.com", auth.Email);
        Assert.True(auth.Subscription!.TrialEligible);
    }

    [Fact]
    public async Task RestoreWithoutATokenSendsNothing()
    {
        var handler = Backend();
        var tokens = new MemoryTokenStore();

        Assert.False(await new AuthService(Api.Create(handler, tokens), tokens).RestoreAsync());
        Assert.Empty(handler.Sent);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.Forbidden)]
    public async Task RestoreWithADeadTokenClearsIt(HttpStatusCode status)
    {
        var tokens = new MemoryTokenStore("dead");
        var auth = new AuthService(Api.Create(Backend(status), tokens), tokens);

        // Both auth failures count as a dead session, so the restore reports false and the token
        // store is emptied.
        Assert.False(await auth.RestoreAsync());
        Assert.Null(tokens.Token);
    }

    [Fact]
    public async Task RestoreLetsOtherFailuresThroughAndKeepsTheToken()
    {
        var tokens = new MemoryTokenStore("stored");
        var auth = new AuthService(Api.Create(Backend(HttpStatusCode.InternalServerError), tokens), tokens);

        // A server error is not treated as a dead session: the exception escapes and the stored
        // token is kept.
        await Assert.ThrowsAsync<TalbetecApiException>(() => auth.RestoreAsync());
        Assert.Equal("stored", tokens.Token);
    }
}
