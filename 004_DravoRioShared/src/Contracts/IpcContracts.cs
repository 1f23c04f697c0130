/*
 * Defines the VPN command request and response records and their enums; the converter attributes
 * make each enum serialize by member name, so renaming a member changes the JSON.
 */
using System.Text.Json.Serialization;

namespace DravoRio.Shared.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VpnCommandType
{
    Connect,
    Disconnect,
    Status
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VpnConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Failed
}

/// <summary>
/// Connect defaults to null, and nothing here ties whether it is set to the Command value.
/// </summary>
public sealed record VpnRequest(
    VpnCommandType Command,
    ConnectVpnPayload? Connect = null);

public sealed record VpnResponse(
    bool Success,
    string? Message,
    VpnConnectionState State,
    string? ServerId = null,
    string? ServerDisplayName = null);

public sealed record ConnectVpnPayload(
    string Profile,
    string Username,
    string Password,
    string ServerId,
    string ServerDisplayName);
