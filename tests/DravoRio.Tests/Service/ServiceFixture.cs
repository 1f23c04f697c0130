using System.Diagnostics;
using System.Runtime.InteropServices;
using DravoRio.Core.Ipc;
using DravoRio.Service;
using DravoRio.Service.Networking;
using DravoRio.Shared.Contracts;
using Microsoft.Extensions.Logging.Abstractions;

namespace DravoRio.Tests.Service;

/// <summary>
/// The stand-in VPN server (stubs/vpn-server) and the real pipe server, connection and kill switch
/// in this process, as the service's Program joins them.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string Username = "alice";
    /// <summary>
    /// The space and the double quotes must reach the server unchanged for a connect with this
    /// password to succeed.
    /// </summary>
    public const string Password = "s3cret \"quoted\"";
    private readonly string folder = Directory.CreateTempSubdirectory("dravorio-vpn-server-").FullName;
    private readonly CancellationTokenSource stopping = new();
    private Process? server;
    private VpnPipeServer? pipeServer;

    public WindowsKillSwitch KillSwitch { get; } = new(NullLogger<WindowsKillSwitch>.Instance);

    public OpenVpnConnection? Connection { get; private set; }

    public VpnServiceClient Client { get; } = new();

    public string Profile { get; private set; } = string.Empty;

    /// <summary>The kill switch's filters in force, one line each, from the WFP stand-in.</summary>
    public static string Filters => Marshal.PtrToStringUTF8(WfpStandInDescribe()) ?? string.Empty;

    public Task<VpnResponse> ConnectAsync(string profile, string username, string password, string serverId = "srv-1") =>
        Client.SendAsync(new VpnRequest(VpnCommandType.Connect,
            new ConnectVpnPayload(profile, username, password, serverId, $"Stand-in {serverId}")));

    public async Task InitializeAsync()
    {
        await File.WriteAllTextAsync(Path.Combine(folder, "credentials"), $"{Username}\n{Password}\n");
        var script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/vpn-server/start-vpn-server.sh");
        server = Process.Start(new ProcessStartInfo("bash", [script, folder]) { RedirectStandardOutput = true })!;
        // The loop ends at the readiness line, or at the end of the stream if the server exits
        // first.
        while (await server.StandardOutput.ReadLineAsync() is { } line)
        {
            if (line.Contains("Initialization Sequence Completed"))
            {
                break;
            }
        }

        // Output keeps being drained so that the server never blocks writing to a full redirected
        // pipe.
        _ = server.StandardOutput.ReadToEndAsync();
        Profile = await File.ReadAllTextAsync(Path.Combine(folder, "client.ovpn"));
        Connection = new OpenVpnConnection(KillSwitch, NullLogger<OpenVpnConnection>.Instance);
        pipeServer = new VpnPipeServer(Connection, NullLogger<VpnPipeServer>.Instance);
        await pipeServer.StartAsync(stopping.Token);
    }

    public async Task DisposeAsync()
    {
        // The pipe server stops first, so no request can reach the connection while it is being
        // disposed.
        await pipeServer!.StopAsync(CancellationToken.None);
        await Connection!.DisposeAsync();
        KillSwitch.Dispose();
        server?.Kill();
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// The string this returns is UTF-8 and is read by Filters.
    /// </summary>
    [DllImport("fwpuclnt.dll")]
    private static extern IntPtr WfpStandInDescribe();
}
