using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using DravoRio.Shared.Constants;
using DravoRio.Shared.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DravoRio.Service;

/// <summary>
/// Serves the app's pipe: one request and one response per connection, several connections at a
/// time, so a Status or Disconnect is answered while a Connect is under way.
/// </summary>
public sealed class VpnPipeServer(OpenVpnConnection connection, ILogger<VpnPipeServer> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The next instance listens before a connection is served: off Windows the pipe is one
        // socket, closed with its last instance, which would reset clients waiting on it.
        var pipe = CreatePipe();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            var next = CreatePipe();
            _ = ServeAsync(pipe, stoppingToken);
            pipe = next;
        }

        await pipe.DisposeAsync();
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using (pipe)
        {
            try
            {
                VpnResponse response;
                try
                {
                    var request = await PipeMessage.ReadAsync<VpnRequest>(pipe, stoppingToken);
                    response = await connection.HandleAsync(request, stoppingToken);
                }
                catch (IOException exception) when (pipe.IsConnected)
                {
                    logger.LogWarning("A pipe request could not be read: {Message}", exception.Message);
                    response = connection.GetStatus() with { Success = false, Message = "The request could not be read." };
                }

                await PipeMessage.WriteAsync(pipe, response, stoppingToken);
            }
            catch (Exception exception)
            {
                logger.LogWarning("A pipe connection ended without a reply: {Message}", exception.Message);
            }
        }
    }

    /// <summary>
    /// On Windows the service runs as LocalSystem, so signed-in users are given read and write
    /// access explicitly; elsewhere the pipe is a socket with the platform's defaults.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(AppConstants.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options);
        }

        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(AppConstants.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options, 0, 0, security);
    }
}
