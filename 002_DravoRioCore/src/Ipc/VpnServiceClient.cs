using System.IO.Pipes;
using DravoRio.Shared.Constants;
using DravoRio.Shared.Contracts;

namespace DravoRio.Core.Ipc;

/// <summary>
/// Talks to the DravoRio service: one request and one response per pipe connection.
/// </summary>
public sealed class VpnServiceClient
{
    /// <summary>Only the connect is bounded; a Connect reply comes once the tunnel is up.</summary>
    private const int ConnectTimeoutMilliseconds = 5000;

    public async Task<VpnResponse> SendAsync(VpnRequest request, CancellationToken cancellationToken = default)
    {
        await using var pipe = new NamedPipeClientStream(
            ".", AppConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken);
        await PipeMessage.WriteAsync(pipe, request, cancellationToken);
        return await PipeMessage.ReadAsync<VpnResponse>(pipe, cancellationToken);
    }
}
