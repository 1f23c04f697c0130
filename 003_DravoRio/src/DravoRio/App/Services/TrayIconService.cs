using System;
using System.Drawing;
using DravoRio.Shared.Contracts;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace DravoRio.App.Services
{
    /// <summary>
    /// The notification-area icon: a tooltip with the VPN state and server, and the menu Open /
    /// Disconnect / Exit. Menu clicks arrive on the tray's own thread and are raised on the
    /// window's UI thread.
    /// </summary>
    internal sealed class TrayIconService : IDisposable
    {
        /// <summary>The shell cuts tray tooltips at 127 characters.</summary>
        private const int MaxToolTipLength = 127;
        private readonly DispatcherQueue dispatcherQueue;
        private readonly Icon icon;
        private readonly TrayIconWithContextMenu trayIcon;
        /// <summary>Starts as the Disconnected text, so the first poll at launch shows nothing.</summary>
        private string? lastNotification = DescribeState(VpnConnectionState.Disconnected, null);

        public TrayIconService(Window window)
        {
            dispatcherQueue = window.DispatcherQueue;
            icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)
                ?? throw new InvalidOperationException("The executable has no icon.");
            trayIcon = new TrayIconWithContextMenu
            {
                Icon = icon.Handle,
                ToolTip = "DravoRio",
                ContextMenu = new PopupMenu
                {
                    Items =
                    {
                        new PopupMenuItem("Open", (_, _) => Raise(OpenRequested)),
                        new PopupMenuItem("Disconnect", (_, _) => Raise(DisconnectRequested)),
                        new PopupMenuSeparator(),
                        new PopupMenuItem("Exit", (_, _) => Raise(ExitRequested))
                    }
                }
            };
            trayIcon.MessageWindow.MouseEventReceived += (_, args) =>
            {
                if (args.MouseEvent == MouseEvent.IconLeftDoubleClick)
                {
                    Raise(OpenRequested);
                }
            };
            trayIcon.Create();
        }

        public event EventHandler? OpenRequested;

        public event EventHandler? DisconnectRequested;

        public event EventHandler? ExitRequested;

        public void ShowNotification(string text) => trayIcon.ShowNotification("DravoRio", text);

        /// <summary>
        /// Updates the tooltip; with notify, also shows the notification (or the state's own text)
        /// unless it is the one shown last, so a repeated poll reply stays silent. A sticky
        /// notification is kept in the notification centre; any other is shown only if it can be
        /// shown now.
        /// </summary>
        public void SetState(
            VpnConnectionState state,
            string? serverDisplayName = null,
            string? notification = null,
            bool notify = false,
            bool sticky = false)
        {
            var stateText = DescribeState(state, serverDisplayName);
            var toolTip = "DravoRio: " + stateText;
            trayIcon.UpdateToolTip(toolTip.Length > MaxToolTipLength ? toolTip[..MaxToolTipLength] : toolTip);

            var text = string.IsNullOrWhiteSpace(notification) ? stateText : notification;
            if (!notify || state == VpnConnectionState.Disconnecting || text == lastNotification)
            {
                return;
            }

            lastNotification = text;
            trayIcon.ShowNotification(
                "DravoRio",
                text,
                state == VpnConnectionState.Failed ? NotificationIcon.Warning : NotificationIcon.Info,
                realtime: !sticky);
        }

        public void Dispose()
        {
            trayIcon.Dispose();
            icon.Dispose();
        }

        private static string DescribeState(VpnConnectionState state, string? serverDisplayName)
        {
            var server = string.IsNullOrWhiteSpace(serverDisplayName) ? string.Empty : " " + serverDisplayName;
            return state switch
            {
                VpnConnectionState.Connected => "Connected to" + (server.Length > 0 ? server : " the VPN"),
                VpnConnectionState.Connecting => "Connecting" + (server.Length > 0 ? " to" + server : "…"),
                VpnConnectionState.Disconnecting => "Disconnecting…",
                VpnConnectionState.Failed => "Connection failed",
                _ => "Disconnected"
            };
        }

        private void Raise(EventHandler? handler) =>
            dispatcherQueue.TryEnqueue(() => handler?.Invoke(this, EventArgs.Empty));
    }
}
