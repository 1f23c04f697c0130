/*
 * Installs a fail-closed outbound firewall through the Windows Filtering Platform.
 * EnableForConnecting opens a dynamic engine session, records which interface routes to the VPN
 * server, and in one transaction adds a private sublayer with loopback and VPN-remote permits
 * ranked above catch-all IPv4 and IPv6 blocks. AllowTunnelAsync then polls until a different
 * interface routes to the tunnel address and adds a permit bound to that interface's LUID. The
 * engine handle, sublayer key, recorded interface index and two filter-ID lists are shared state
 * guarded by one lock, and IDs are recorded only after a commit succeeds. Disable or Dispose
 * closes the session, which drops all its filters.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace DravoRio.Service.Networking;

/// <summary>
/// Uses native dynamic Windows Filtering Platform sessions for a fail-closed
/// kill-switch: permit loopback and the VPN transport, then block all other
/// IPv4/IPv6 outbound traffic while a connected session is established.
/// </summary>
public sealed class WindowsKillSwitch : IDisposable
{
    private const uint ErrorSuccess = 0;
    private const uint RpcCAuthnWinnt = 10;
    private const uint FwpmSessionFlagDynamic = 0x00000001;
    private const uint FwpConditionFlagIsLoopback = 0x00000001;
    private const uint FwpActionBlock = 0x00001001;
    private const uint FwpActionPermit = 0x00001002;
    private const ushort SubLayerWeight = 0xE000;
    /// <summary>
    /// Filter weights are WFP weight ranges of 0 to 15, so every permit at 15 is evaluated ahead of
    /// the blocks at 0 within this sublayer.
    /// </summary>
    private const byte PermitWeightRange = 15;
    private const byte BlockWeightRange = 0;
    private static readonly Guid LayerAleAuthConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    private static readonly Guid LayerAleAuthConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    private static readonly Guid ConditionLocalInterface = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    private static readonly Guid ConditionFlags = new("632ce23b-5167-435c-86d7-e903684aa80c");
    private static readonly Guid ConditionRemoteAddress = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");

    private readonly ILogger<WindowsKillSwitch> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Runtime IDs of the committed tunnel-interface permits, kept so they can be deleted without
    /// closing the session.
    /// </summary>
    private readonly List<ulong> _tunnelFilterIds = [];
    /// <summary>
    /// Runtime IDs of the committed VPN-remote permits, replaced as a set when EnableForConnecting
    /// runs again on an open session.
    /// </summary>
    private readonly List<ulong> _remoteFilterIds = [];
    /// <summary>
    /// Non-zero exactly while a dynamic session is open; IsEnabled and every native call depend on
    /// it.
    /// </summary>
    private IntPtr _engineHandle;
    private Guid _subLayerKey;
    /// <summary>
    /// Index of the interface that routed to the VPN server before the tunnel existed;
    /// AllowTunnelAsync rejects this index when looking for the tunnel adapter. Zero means no
    /// session is recorded.
    /// </summary>
    private uint _preTunnelInterfaceIndex;
    private bool _disposed;

    public WindowsKillSwitch(ILogger<WindowsKillSwitch> logger) => _logger = logger;

    public bool IsEnabled
    {
        get
        {
            lock (_sync)
            {
                // The lock makes this read consistent with DisableCore, which zeroes the handle
                // under the same lock.
                return _engineHandle != IntPtr.Zero;
            }
        }
    }

    public void EnableForConnecting(IReadOnlyCollection<IPAddress> remoteAddresses)
    {
        ArgumentNullException.ThrowIfNull(remoteAddresses);
        if (remoteAddresses.Count == 0)
        {
            throw new ArgumentException("At least one VPN remote address is required.", nameof(remoteAddresses));
        }

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // With a session already open, the block filters stay in place; only the tunnel permit
            // is dropped and the remote permits swapped, so traffic is never unblocked during a
            // reconnect.
            if (_engineHandle != IntPtr.Zero)
            {
                RevokeTunnelAccessCore();
                ReplaceRemoteAccessCore(remoteAddresses);
                return;
            }

            // Clears any leftover filter IDs and interface index before a fresh session is built.
            DisableCore();
            ValidateNativeLayout();
            // Only the first IPv4 endpoint is used to find the pre-tunnel route; IPv6 endpoints
            // still get permit filters below but cannot serve as the route probe.
            var routeAddress = remoteAddresses.FirstOrDefault(
                address => address.AddressFamily == AddressFamily.InterNetwork)
                ?? throw new InvalidOperationException("The kill switch requires an IPv4 VPN remote endpoint.");
            ThrowIfFailed(
                GetBestInterface(ToRouteAddress(routeAddress), out _preTunnelInterfaceIndex),
                "identify the pre-VPN network interface");
            // A successful call that still yields index zero would make the later "different
            // interface" test meaningless, so it is rejected here.
            if (_preTunnelInterfaceIndex == 0)
            {
                throw new InvalidOperationException("Windows did not report a pre-VPN network interface.");
            }

            // The dynamic flag ties every sublayer and filter added through this handle to the
            // session, so closing the handle or the process ending removes them; the 10-second
            // wait bounds how long a transaction waits for the engine lock.
            FwpmSession0 session = new()
            {
                DisplayData = new FwpmDisplayData0
                {
                    Name = "DravoRio kill switch",
                    Description = "Temporary DravoRio outbound traffic protection"
                },
                Flags = FwpmSessionFlagDynamic,
                TransactionWaitTimeoutInMilliseconds = 10000
            };

            ThrowIfFailed(
                FwpmEngineOpen0(null, RpcCAuthnWinnt, IntPtr.Zero, ref session, out _engineHandle),
                "open the Windows filtering engine");
            // A fresh sublayer key per session keeps its filters separate from any other sublayer
            // in the same layers.
            _subLayerKey = Guid.NewGuid();

            var transactionStarted = false;
            try
            {
                // Everything from the sublayer to the block filters commits together, so the
                // system never sees blocks without the permits or permits without the blocks.
                ThrowIfFailed(FwpmTransactionBegin0(_engineHandle, 0), "begin the kill-switch transaction");
                transactionStarted = true;

                FwpmSubLayer0 subLayer = new()
                {
                    SubLayerKey = _subLayerKey,
                    DisplayData = new FwpmDisplayData0
                    {
                        Name = "DravoRio kill switch",
                        Description = "Dynamic outbound filtering owned by DravoRio.Service"
                    },
                    Weight = SubLayerWeight
                };
                ThrowIfFailed(
                    FwpmSubLayerAdd0(_engineHandle, ref subLayer, IntPtr.Zero),
                    "add the DravoRio filtering sublayer");

                // One native condition buffer serves both loopback filters and is freed when the
                // try block exits.
                using var loopbackCondition = NativeCondition.FromUInt32(
                    ConditionFlags,
                    FwpMatchType.FlagsAllSet,
                    FwpConditionFlagIsLoopback);

                AddFilter(LayerAleAuthConnectV4, "Permit IPv4 loopback", FwpActionPermit, PermitWeightRange, loopbackCondition);
                AddFilter(LayerAleAuthConnectV6, "Permit IPv6 loopback", FwpActionPermit, PermitWeightRange, loopbackCondition);
                // IDs are held locally and copied into _remoteFilterIds only after the commit, so
                // an aborted transaction never leaves IDs of filters that were rolled back.
                var addedRemoteFilters = AddRemoteFilters(remoteAddresses);

                // Block filters carry no condition, so they match every outbound connect in their
                // layer; the higher-weight permits above decide the exceptions.
                AddFilter(LayerAleAuthConnectV4, "Block non-tunnel IPv4", FwpActionBlock, BlockWeightRange);
                AddFilter(LayerAleAuthConnectV6, "Block non-tunnel IPv6", FwpActionBlock, BlockWeightRange);

                ThrowIfFailed(FwpmTransactionCommit0(_engineHandle), "commit the kill-switch transaction");
                transactionStarted = false;
                _remoteFilterIds.AddRange(addedRemoteFilters);
                _logger.LogInformation("DravoRio kill switch enabled for tunnel startup.");
            }
            catch
            {
                // The abort undoes uncommitted additions; DisableCore then closes the handle so
                // nothing of a half-built session survives before the exception propagates.
                if (transactionStarted)
                {
                    FwpmTransactionAbort0(_engineHandle);
                }

                DisableCore();
                throw;
            }
        }
    }

    /// <summary>Waits for OpenVPN's adapter and permits only that interface.</summary>
    public async Task AllowTunnelAsync(IPAddress tunnelAddress, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The interface search runs before the lock is taken because C# does not allow awaiting
        // inside a lock block, so the lock is held only for the filter change.
        ArgumentNullException.ThrowIfNull(tunnelAddress);
        cancellationToken.ThrowIfCancellationRequested();
        if (tunnelAddress.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The DravoRio kill switch currently requires an IPv4 tunnel address.");
        }

        var tunnelLuid = await FindTunnelInterfaceLuidAsync(tunnelAddress, timeout, cancellationToken);

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_engineHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException("The kill switch is not enabled.");
            }

            // Dropping any earlier tunnel permit first keeps at most one tunnel interface allowed
            // at a time.
            RevokeTunnelAccessCore();
            var transactionStarted = false;
            // Capacity 2 is a sizing hint; one filter is added on this path.
            List<ulong> targetedTunnelFilters = new(2);
            try
            {
                ThrowIfFailed(FwpmTransactionBegin0(_engineHandle, 0), "begin the tunnel-exception transaction");
                transactionStarted = true;

                // The filter matches on the local interface LUID rather than an address, so any
                // destination reached through the tunnel adapter is allowed while other interfaces
                // stay blocked.
                using var localInterfaceCondition = NativeCondition.FromUInt64(
                    ConditionLocalInterface,
                    FwpMatchType.Equal,
                    tunnelLuid);
                targetedTunnelFilters.Add(AddFilter(
                    LayerAleAuthConnectV4,
                    "Permit VPN tunnel IPv4",
                    FwpActionPermit,
                    PermitWeightRange,
                    localInterfaceCondition));

                ThrowIfFailed(FwpmTransactionCommit0(_engineHandle), "commit the tunnel-exception transaction");
                transactionStarted = false;
                _tunnelFilterIds.AddRange(targetedTunnelFilters);
                _logger.LogInformation("DravoRio kill switch restricted traffic to the active OpenVPN interface.");
            }
            catch
            {
                // Only the transaction is aborted here; unlike EnableForConnecting, the session
                // and its block filters stay open, leaving traffic blocked if the tunnel permit
                // fails.
                if (transactionStarted)
                {
                    FwpmTransactionAbort0(_engineHandle);
                }

                throw;
            }
        }
    }

    private async Task<ulong> FindTunnelInterfaceLuidAsync(
        IPAddress tunnelAddress,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Reads the index recorded by EnableForConnecting; zero means EnableForConnecting has not
        // run or Disable has since reset it.
        var baselineInterfaceIndex = _preTunnelInterfaceIndex;
        if (baselineInterfaceIndex == 0)
        {
            throw new InvalidOperationException("The pre-VPN network interface was not recorded.");
        }

        var deadline = DateTime.UtcNow + timeout;
        // A do-while makes at least one lookup even when the timeout is zero; the deadline is
        // checked after each 250 ms delay, so the total wait can exceed the timeout by up to one
        // delay.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Asking which interface routes to the tunnel's own address finds the tunnel adapter
            // once it is up. Example: baseline index 12, address appears on index 27, so 27 is
            // accepted and converted to its LUID; while the route still resolves to 12, polling
            // continues.
            if (GetBestInterface(ToRouteAddress(tunnelAddress), out var interfaceIndex) == ErrorSuccess &&
                interfaceIndex != 0 &&
                interfaceIndex != baselineInterfaceIndex &&
                TryConvertInterfaceIndexToLuid(interfaceIndex, out var luid))
            {
                _logger.LogInformation("DravoRio identified tunnel interface index {TunnelInterfaceIndex}.", interfaceIndex);
                return luid;
            }

            await Task.Delay(250, cancellationToken);
        }
        while (DateTime.UtcNow < deadline);

        throw new InvalidOperationException("Windows did not expose the active OpenVPN interface in time.");
    }

    private static uint ToRouteAddress(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("An IPv4 address is required.", nameof(address));
        }

        return BitConverter.ToUInt32(address.GetAddressBytes(), 0);
    }

    private static bool TryConvertInterfaceIndexToLuid(uint interfaceIndex, out ulong luid)
    {
        luid = 0;
        // A zero LUID counts as failure even when the call reports success.
        return ConvertInterfaceIndexToLuid(interfaceIndex, out luid) == ErrorSuccess && luid != 0;
    }

    public void RevokeTunnelAccess()
    {
        lock (_sync)
        {
            // Disposed or disabled instances have no tunnel permit to remove, so the call is a
            // quiet no-op rather than an error.
            if (_disposed || _engineHandle == IntPtr.Zero)
            {
                return;
            }

            RevokeTunnelAccessCore();
        }
    }

    public void Disable()
    {
        lock (_sync)
        {
            DisableCore();
        }
    }

    private void RevokeTunnelAccessCore()
    {
        // Callers hold _sync; with no open session or no recorded tunnel filter there is nothing
        // to delete.
        if (_engineHandle == IntPtr.Zero || _tunnelFilterIds.Count == 0)
        {
            return;
        }

        var transactionStarted = false;
        try
        {
            ThrowIfFailed(FwpmTransactionBegin0(_engineHandle, 0), "begin the tunnel-revocation transaction");
            transactionStarted = true;
            // All deletions share one transaction, so either every tunnel permit goes or none
            // does.
            foreach (var filterId in _tunnelFilterIds)
            {
                ThrowIfFailed(FwpmFilterDeleteById0(_engineHandle, filterId), "remove a tunnel exception");
            }

            ThrowIfFailed(FwpmTransactionCommit0(_engineHandle), "commit the tunnel-revocation transaction");
            transactionStarted = false;
            // The list is cleared only after commit; on failure the IDs stay recorded and a later
            // call can retry the deletion.
            _tunnelFilterIds.Clear();
            _logger.LogInformation("DravoRio kill switch revoked the previous tunnel exception.");
        }
        catch
        {
            if (transactionStarted)
            {
                FwpmTransactionAbort0(_engineHandle);
            }

            throw;
        }
    }

    /// <summary>
    /// Callers hold _sync and have an open session. Old permits are deleted and new ones added in
    /// one transaction, so remote access switches atomically from the old endpoint set to the new
    /// one.
    /// </summary>
    private void ReplaceRemoteAccessCore(IReadOnlyCollection<IPAddress> remoteAddresses)
    {
        var transactionStarted = false;
        try
        {
            ThrowIfFailed(FwpmTransactionBegin0(_engineHandle, 0), "begin the remote-exception transaction");
            transactionStarted = true;
            foreach (var filterId in _remoteFilterIds)
            {
                ThrowIfFailed(FwpmFilterDeleteById0(_engineHandle, filterId), "remove a VPN remote exception");
            }

            var addedRemoteFilters = AddRemoteFilters(remoteAddresses);
            ThrowIfFailed(FwpmTransactionCommit0(_engineHandle), "commit the remote-exception transaction");
            transactionStarted = false;
            // Local bookkeeping changes only after the commit; if anything fails the previous IDs
            // still match the filters that remain.
            _remoteFilterIds.Clear();
            _remoteFilterIds.AddRange(addedRemoteFilters);
        }
        catch
        {
            if (transactionStarted)
            {
                FwpmTransactionAbort0(_engineHandle);
            }

            throw;
        }
    }

    private List<ulong> AddRemoteFilters(IEnumerable<IPAddress> remoteAddresses)
    {
        List<ulong> addedFilters = [];
        // Distinct drops duplicate addresses so each endpoint gets one filter; addresses of other
        // families are skipped without error.
        foreach (var remoteAddress in remoteAddresses.Distinct())
        {
            if (remoteAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                using var ipv4Condition = NativeCondition.FromUInt32(
                    ConditionRemoteAddress,
                    FwpMatchType.Equal,
                    BinaryPrimitives.ReadUInt32BigEndian(remoteAddress.GetAddressBytes()));
                addedFilters.Add(AddFilter(
                    LayerAleAuthConnectV4,
                    "Permit VPN remote IPv4",
                    FwpActionPermit,
                    PermitWeightRange,
                    ipv4Condition));
            }
            else if (remoteAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6 addresses are passed as their 16 network-order bytes through a separately
                // allocated buffer.
                using var ipv6Condition = NativeCondition.FromByteArray16(
                    ConditionRemoteAddress,
                    FwpMatchType.Equal,
                    remoteAddress.GetAddressBytes());
                addedFilters.Add(AddFilter(
                    LayerAleAuthConnectV6,
                    "Permit VPN remote IPv6",
                    FwpActionPermit,
                    PermitWeightRange,
                    ipv6Condition));
            }
        }

        return addedFilters;
    }

    /// <summary>
    /// Callers hold _sync and an open session, usually inside a transaction. The zero filter key
    /// lets the engine assign one, and the returned runtime ID is what later deletions use.
    /// </summary>
    private ulong AddFilter(
        Guid layerKey,
        string name,
        uint actionType,
        byte weightRange,
        NativeCondition? condition = null)
    {
        FwpmFilter0 filter = new()
        {
            DisplayData = new FwpmDisplayData0
            {
                Name = name,
                Description = "DravoRio dynamic kill-switch rule"
            },
            LayerKey = layerKey,
            SubLayerKey = _subLayerKey,
            Weight = FwpValue0.FromUInt8(weightRange),
            NumberOfFilterConditions = condition is null ? 0u : 1u,
            FilterCondition = condition?.Pointer ?? IntPtr.Zero,
            Action = new FwpmAction0 { Type = actionType }
        };

        ThrowIfFailed(FwpmFilterAdd0(_engineHandle, ref filter, IntPtr.Zero, out var filterId), $"add the '{name}' filter");
        return filterId;
    }

    private void DisableCore()
    {
        // Bookkeeping is reset before the handle check, so this also works as a cleanup when no
        // session is open.
        _tunnelFilterIds.Clear();
        _remoteFilterIds.Clear();
        _subLayerKey = Guid.Empty;
        _preTunnelInterfaceIndex = 0;
        if (_engineHandle == IntPtr.Zero)
        {
            return;
        }

        var engineHandle = _engineHandle;
        // The field is zeroed before closing, so the instance reads as disabled even if the close
        // call fails; a failed close is only logged and never thrown.
        _engineHandle = IntPtr.Zero;
        var closeResult = FwpmEngineClose0(engineHandle);
        if (closeResult != ErrorSuccess)
        {
            _logger.LogWarning(
                "Windows returned error 0x{ErrorCode:X8} while closing the kill-switch session.",
                closeResult);
            return;
        }

        _logger.LogInformation("DravoRio kill switch disabled and all dynamic filters were removed.");
    }

    private static void ValidateNativeLayout()
    {
        // The declared layouts assume 64-bit pointers. FwpValue0 is a 4-byte type, 4 bytes of
        // padding and an 8-byte union (16); a filter condition is a 16-byte GUID, a 4-byte match
        // type, padding and a 16-byte value (40); the filter struct's fields and padding add up to
        // 200.
        if (IntPtr.Size != 8 ||
            Marshal.SizeOf<FwpValue0>() != 16 ||
            Marshal.SizeOf<FwpConditionValue0>() != 16 ||
            Marshal.SizeOf<FwpmFilterCondition0>() != 40 ||
            Marshal.SizeOf<FwpmFilter0>() != 200)
        {
            throw new PlatformNotSupportedException("The DravoRio kill switch requires 64-bit Windows WFP structures.");
        }
    }

    private static void ThrowIfFailed(uint result, string operation)
    {
        if (result == ErrorSuccess)
        {
            return;
        }

        // The Windows error code is kept as the exception's native error code and shown in hex in
        // the message.
        throw new Win32Exception(unchecked((int)result), $"DravoRio could not {operation} (Windows error 0x{result:X8}).");
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeated calls are no-ops; afterwards EnableForConnecting and AllowTunnelAsync throw
            // ObjectDisposedException, while Disable and RevokeTunnelAccess return quietly.
            if (_disposed)
            {
                return;
            }

            DisableCore();
            _disposed = true;
        }
    }

    private enum FwpDataType : uint
    {
        Empty = 0,
        UInt8 = 1,
        UInt32 = 3,
        UInt64 = 4,
        ByteArray16 = 11
    }

    private enum FwpMatchType : uint
    {
        Equal = 0,
        FlagsAllSet = 6
    }

    /// <summary>
    /// Every member sits at offset 0, so the union is as wide as its largest member, the 8-byte
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct FwpValueUnion
    {
        [FieldOffset(0)]
        public byte UInt8;

        [FieldOffset(0)]
        public uint UInt32;

        [FieldOffset(0)]
        public IntPtr Pointer;
    }

    private struct FwpValue0
    {
        public FwpDataType Type;
        public FwpValueUnion Value;

        public static FwpValue0 FromUInt8(byte value) => new()
        {
            Type = FwpDataType.UInt8,
            Value = new FwpValueUnion { UInt8 = value }
        };
    }

    private struct FwpConditionValue0
    {
        public FwpDataType Type;
        public FwpValueUnion Value;

        public static FwpConditionValue0 FromUInt32(uint value) => new()
        {
            Type = FwpDataType.UInt32,
            Value = new FwpValueUnion { UInt32 = value }
        };

        /// <summary>
        /// Values wider than the union, such as the 64-bit LUID and 16-byte addresses, travel by
        /// pointer to separately allocated memory.
        /// </summary>
        public static FwpConditionValue0 FromPointer(FwpDataType type, IntPtr value) => new()
        {
            Type = type,
            Value = new FwpValueUnion { Pointer = value }
        };
    }

    /// <summary>
    /// Owns unmanaged memory for one filter condition and, when present, the separate buffer its
    /// value points to. It must outlive the FwpmFilterAdd0 call that reads it.
    /// </summary>
    private sealed class NativeCondition : IDisposable
    {
        private readonly IntPtr nestedValue;

        public IntPtr Pointer { get; }

        private NativeCondition(FwpmFilterCondition0 condition, IntPtr nestedValue = default)
        {
            this.nestedValue = nestedValue;
            Pointer = Marshal.AllocHGlobal(Marshal.SizeOf<FwpmFilterCondition0>());
            // Ownership of the copied condition passes to Pointer, which Dispose frees.
            Marshal.StructureToPtr(condition, Pointer, fDeleteOld: false);
        }

        public static NativeCondition FromUInt32(Guid fieldKey, FwpMatchType matchType, uint value) =>
            new(new FwpmFilterCondition0
            {
                FieldKey = fieldKey,
                MatchType = matchType,
                ConditionValue = FwpConditionValue0.FromUInt32(value)
            });

        public static NativeCondition FromUInt64(Guid fieldKey, FwpMatchType matchType, ulong value)
        {
            var valuePointer = Marshal.AllocHGlobal(sizeof(ulong));
            // The LUID is written as raw 64 bits; the unchecked cast keeps every bit even when the
            // top bit is set.
            Marshal.WriteInt64(valuePointer, unchecked((long)value));
            return new NativeCondition(new FwpmFilterCondition0
            {
                FieldKey = fieldKey,
                MatchType = matchType,
                ConditionValue = FwpConditionValue0.FromPointer(FwpDataType.UInt64, valuePointer)
            }, valuePointer);
        }

        public static NativeCondition FromByteArray16(Guid fieldKey, FwpMatchType matchType, byte[] value)
        {
            // Only full 16-byte values are accepted, the IPv6 address length.
            if (value.Length != 16)
            {
                throw new ArgumentException("A 16-byte address is required.", nameof(value));
            }

            var valuePointer = Marshal.AllocHGlobal(value.Length);
            Marshal.Copy(value, 0, valuePointer, value.Length);
            return new NativeCondition(new FwpmFilterCondition0
            {
                FieldKey = fieldKey,
                MatchType = matchType,
                ConditionValue = FwpConditionValue0.FromPointer(FwpDataType.ByteArray16, valuePointer)
            }, valuePointer);
        }

        public static NativeCondition FromNativePointer(Guid fieldKey, FwpMatchType matchType, FwpDataType dataType, IntPtr valuePointer) =>
            new(new FwpmFilterCondition0
            {
                FieldKey = fieldKey,
                MatchType = matchType,
                ConditionValue = FwpConditionValue0.FromPointer(dataType, valuePointer)
            });

        /// <summary>
        /// Frees the condition block and the nested value buffer when the condition has one.
        /// </summary>
        public void Dispose()
        {
            Marshal.FreeHGlobal(Pointer);
            if (nestedValue != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(nestedValue);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FwpmSession0
    {
        public Guid SessionKey;
        public FwpmDisplayData0 DisplayData;
        public uint Flags;
        public uint TransactionWaitTimeoutInMilliseconds;
        public uint ProcessId;
        public IntPtr Sid;

        /// <summary>
        /// Marshalled as a pointer to a UTF-16 string; left null here.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Username;

        public int KernelMode;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FwpmDisplayData0
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Description;
    }

    private struct FwpByteBlob
    {
        public uint Size;
        public IntPtr Data;
    }

    private struct FwpmSubLayer0
    {
        public Guid SubLayerKey;
        public FwpmDisplayData0 DisplayData;
        public uint Flags;
        public IntPtr ProviderKey;
        public FwpByteBlob ProviderData;
        public ushort Weight;
    }

    private struct FwpmFilterCondition0
    {
        public Guid FieldKey;
        public FwpMatchType MatchType;
        public FwpConditionValue0 ConditionValue;
    }

    /// <summary>
    /// The size is fixed at 24 bytes with the GUID at offset 4, so the action occupies the same
    /// space in FwpmFilter0 as the native action.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct FwpmAction0
    {
        [FieldOffset(0)]
        public uint Type;

        [FieldOffset(4)]
        private Guid filterType;
    }

    /// <summary>
    /// The private trailing fields are never set here; they pad the struct to the 200 bytes
    /// ValidateNativeLayout checks.
    /// </summary>
    private struct FwpmFilter0
    {
        public Guid FilterKey;
        public FwpmDisplayData0 DisplayData;
        public uint Flags;
        public IntPtr ProviderKey;
        public FwpByteBlob ProviderData;
        public Guid LayerKey;
        public Guid SubLayerKey;
        public FwpValue0 Weight;
        public uint NumberOfFilterConditions;
        public IntPtr FilterCondition;
        public FwpmAction0 Action;
        private Guid context;
        private IntPtr reserved;
        private ulong filterId;
        private FwpValue0 effectiveWeight;
    }

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint FwpmEngineOpen0(
        string? serverName,
        uint authenticationService,
        IntPtr authenticationIdentity,
        ref FwpmSession0 session,
        out IntPtr engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    private static extern uint FwpmEngineClose0(IntPtr engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    private static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    private static extern uint FwpmTransactionCommit0(IntPtr engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    private static extern uint FwpmTransactionAbort0(IntPtr engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    private static extern uint FwpmSubLayerAdd0(
        IntPtr engineHandle,
        ref FwpmSubLayer0 subLayer,
        IntPtr securityDescriptor);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    private static extern uint FwpmFilterAdd0(
        IntPtr engineHandle,
        ref FwpmFilter0 filter,
        IntPtr securityDescriptor,
        out ulong id);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    private static extern uint FwpmFilterDeleteById0(IntPtr engineHandle, ulong id);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetBestInterface(uint destinationAddress, out uint bestInterfaceIndex);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint ConvertInterfaceIndexToLuid(uint interfaceIndex, out ulong interfaceLuid);
}
