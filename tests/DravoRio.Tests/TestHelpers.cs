/*
 * Provides test doubles for the API client. FakeHandler stands in for the HTTP transport and
 * records each request, MemoryTokenStore keeps the token in memory, and Api.Create joins them into
 * a DravoRioApiClient.
 */
using System.Net;
using System.Text;
using DravoRio.Core.Api;
using DravoRio.Core.Auth;

namespace DravoRio.Tests;

/// <summary>Answers each request with the test's own function and keeps what was sent.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Each request is stored with its body text, or with null when it has no content.
    /// </summary>
    public List<(HttpRequestMessage Request, string? Body)> Sent { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read at send time, before respond is called.
        Sent.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
        var response = respond(request);
        // RequestMessage is filled in only when respond left it null.
        response.RequestMessage ??= request;
        return response;
    }
}

/// <summary>
/// Holds a single token in memory. ClearAsync sets it to null, and GetAsync then returns null.
/// </summary>
internal sealed class MemoryTokenStore(string? token = null) : ITokenStore
{
    public string? Token { get; private set; } = token;

    public Task<string?> GetAsync(CancellationToken cancellationToken = default) => Task.FromResult(Token);

    public Task SaveAsync(string token, CancellationToken cancellationToken = default)
    {
        Token = token;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        Token = null;
        return Task.CompletedTask;
    }
}

internal static class Api
{
    /// <summary>
    /// When no store is given, the client starts with a store holding the token "tok".
    /// </summary>
    public static DravoRioApiClient Create(FakeHandler handler, ITokenStore? tokens = null) =>
        new(new HttpClient(handler), tokens ?? new MemoryTokenStore("tok"));
}
