/*
 * Drives the service end to end over the named pipe, using the shared fixture's server and
 * connection. The tests cover connecting, status and disconnecting with their in-between states,
 * switching servers, an OpenVPN process that dies, rejected credentials, invalid requests, an
 * unreadable pipe frame, and kill switch argument checks. State carries over between tests because
 * the fixture is shared, so tests check the kill switch and the filters at their end.
 */
using System.Diagnostics;
using System.IO.Pipes;
using DravoRio.Service.Networking;
using DravoRio.Shared.Constants;
using DravoRio.Shared.Contracts;
using Microsoft.Extensions.Logging.Abstractions;

namespace DravoRio.Tests.Service;

/// <summary>
/// xUnit builds one ServiceFixture for the class and passes it to every test.
/// </summary>
public class ServiceTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task ConnectStatusAndDisconnect()
    {
        // explicit-exit-notify makes OpenVPN take a second or more to end the tunnel.
        var connecting = service.ConnectAsync(service.Profile + "explicit-exit-notify 2\n", ServiceFixture.Username, ServiceFixture.Password);
        // Status is polled until it leaves Disconnected or the connect completes. The first other
        // state seen must be Connecting.
        VpnResponse status;
        do
        {
            status = await service.Client.SendAsync(new VpnRequest(VpnCommandType.Status));
        }
        while (status.State == VpnConnectionState.Disconnected && !connecting.IsCompleted);

        // Answered while the Connect is under way.
        Assert.Equal(new VpnResponse(true, null, VpnConnectionState.Connecting, "srv-1", "Stand-in srv-1"), status);
        var connected = await connecting;

        Assert.Equal(new VpnResponse(true, null, VpnConnectionState.Connected, "srv-1", "Stand-in srv-1"), connected);
        Assert.Equal(connected, await service.Client.SendAsync(new VpnRequest(VpnCommandType.Status)));
        var filters = ServiceFixture.Filters;
        Assert.Contains("permit v4 Permit IPv4 loopback weight=15 flags=0x1", filters);
        Assert.Contains("permit v6 Permit IPv6 loopback", filters);
        Assert.Contains("permit v4 Permit VPN remote IPv4 weight=15 remote=127.0.0.1", filters);
        Assert.Contains("block v4 Block non-tunnel IPv4 weight=0", filters);
        Assert.Contains("block v6 Block non-tunnel IPv6 weight=0", filters);
        Assert.Contains("permit v4 Permit VPN tunnel IPv4 weight=15 interface-luid=", filters);

        // The disconnect is not awaited, so Status can be polled while the tunnel is torn down.
        var disconnecting = service.Client.SendAsync(new VpnRequest(VpnCommandType.Disconnect));
        do
        {
            status = await service.Client.SendAsync(new VpnRequest(VpnCommandType.Status));
        }
        while (status.State == VpnConnectionState.Connected && !disconnecting.IsCompleted);

        Assert.Equal(new VpnResponse(true, null, VpnConnectionState.Disconnecting, "srv-1", "Stand-in srv-1"), status);
        var disconnected = await disconnecting;

        // Once disconnected, the reply carries no server id or name.
        Assert.Equal(new VpnResponse(true, null, VpnConnectionState.Disconnected), disconnected);
        Assert.False(service.KillSwitch.IsEnabled);
        Assert.Empty(ServiceFixture.Filters);
    }

    [Fact]
    public async Task SecondConnectSwapsTheRemotesAndADroppedTunnelKeepsTheBlocks()
    {
        // A profile line "remote host port" is split on spaces, so the port is the third field.
        var port = service.Profile.Split('\n').Single(line => line.StartsWith("remote ")).Split(' ')[2];
        Assert.True((await service.ConnectAsync(service.Profile + $"remote 127.0.0.3 {port}\n",
            ServiceFixture.Username, ServiceFixture.Password)).Success);
        Assert.Contains("remote=127.0.0.3", ServiceFixture.Filters);

        // The second connect runs while the first tunnel is still up.
        var second = await service.ConnectAsync(service.Profile + $"remote 127.0.0.2 {port}\n",
            ServiceFixture.Username, ServiceFixture.Password, "srv-2");

        Assert.Equal(new VpnResponse(true, null, VpnConnectionState.Connected, "srv-2", "Stand-in srv-2"), second);
        Assert.Contains("remote=127.0.0.2", ServiceFixture.Filters);
        // The old remote's permit is replaced rather than added to, and only one tunnel permit
        // remains.
        Assert.DoesNotContain("remote=127.0.0.3", ServiceFixture.Filters);
        Assert.Single(ServiceFixture.Filters.Split('\n'), line => line.Contains("Permit VPN tunnel"));

        // The tunnel drops: OpenVPN is gone without a disconnect.
        Process.Start("pkill", ["-KILL", "-f", "management-query-passwords"]).WaitForExit();
        var status = await service.Client.SendAsync(new VpnRequest(VpnCommandType.Status));
        // The loop waits up to 50 polls of 100 ms, about 5 seconds, for the Failed state.
        for (var wait = 0; status.State != VpnConnectionState.Failed && wait < 50; wait++)
        {
            await Task.Delay(100);
            status = await service.Client.SendAsync(new VpnRequest(VpnCommandType.Status));
        }

        Assert.Equal(VpnConnectionState.Failed, status.State);
        Assert.False(status.Success);
        // After the drop the blocks stay in force while the tunnel permit is gone.
        Assert.True(service.KillSwitch.IsEnabled);
        Assert.DoesNotContain("Permit VPN tunnel", ServiceFixture.Filters);
        Assert.Contains("Block non-tunnel IPv4", ServiceFixture.Filters);

        // A Disconnect from the Failed state is what finally turns the kill switch off.
        await service.Client.SendAsync(new VpnRequest(VpnCommandType.Disconnect));
        Assert.False(service.KillSwitch.IsEnabled);
    }

    [Fact]
    public async Task WrongPasswordFailsWithTheKillSwitchOff()
    {
        var response = await service.ConnectAsync(service.Profile, ServiceFixture.Username, "wrong");

        Assert.Equal(new VpnResponse(false, "The VPN server rejected the username or password.", VpnConnectionState.Failed,
            "srv-1", "Stand-in srv-1"), response);
        Assert.False(service.KillSwitch.IsEnabled);
        // Status keeps reporting Failed after the rejection.
        Assert.Equal(VpnConnectionState.Failed, (await service.Client.SendAsync(new VpnRequest(VpnCommandType.Status))).State);
    }

    /// <summary>
    /// The cases are an empty profile, a null replaced by an oversized one, an empty username, and
    /// a profile whose only remote line is commented out.
    /// </summary>
    [Theory]
    [InlineData("", "alice", "pw", "The OpenVPN profile is empty.")]
    [InlineData(null, "alice", "pw", "The OpenVPN profile exceeds the permitted size.")]
    [InlineData("client\nremote 127.0.0.1 1194\n", "", "pw", "The VPN username and password are required.")]
    [InlineData("client\n# remote 127.0.0.1 1194\ndev tun\n", "alice", "pw", "The OpenVPN profile names no remote server.")]
    public async Task InvalidConnectIsRefused(string? profile, string username, string password, string message)
    {
        // The '#' characters are ASCII, so MaxProfileBytes + 1 characters make a profile one byte
        // over the limit.
        var response = await service.ConnectAsync(profile ?? new string('#', AppConstants.MaxProfileBytes + 1), username, password);

        Assert.False(response.Success);
        Assert.Equal(message, response.Message);
        Assert.False(service.KillSwitch.IsEnabled);
    }

    [Fact]
    public async Task UnreadableRequestGetsAFailedReply()
    {
        await using var pipe = new NamedPipeClientStream(".", AppConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        // The frame is a 4-byte length of 3 followed by three bytes, "{x}", which are not valid
        // JSON.
        await pipe.WriteAsync(BitConverter.GetBytes(3));
        await pipe.WriteAsync("{x}"u8.ToArray());

        // The service still answers with a properly framed reply.
        var reply = await PipeMessage.ReadAsync<VpnResponse>(pipe);

        Assert.False(reply.Success);
        Assert.Equal("The request could not be read.", reply.Message);
    }

    [Fact]
    public async Task KillSwitchRefusesWhatItCannotProtect()
    {
        using var killSwitch = new WindowsKillSwitch(NullLogger<WindowsKillSwitch>.Instance);

        // An empty remote list throws ArgumentException, and a remote list holding only IPv6
        // loopback throws InvalidOperationException. Neither leaves the switch on, and
        // AllowTunnelAsync without an enabled switch throws too.
        Assert.Throws<ArgumentException>(() => killSwitch.EnableForConnecting([]));
        Assert.Throws<InvalidOperationException>(() => killSwitch.EnableForConnecting([System.Net.IPAddress.IPv6Loopback]));
        Assert.False(killSwitch.IsEnabled);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            killSwitch.AllowTunnelAsync(System.Net.IPAddress.Parse("10.89.0.2"), TimeSpan.Zero, CancellationToken.None));
    }
}
