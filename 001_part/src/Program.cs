/*
 * Removes the OpenVPN GUI features from an installed OpenVPN MSI product. Main checks the single
 * argument, gets the product GUID from FindOpenVpnProductCode, then runs msiexec silently and maps
 * its exit code to its own.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

internal class Program {
    /// <summary>
    /// Returns 2 for bad usage, 0 when nothing is found or msiexec succeeds, 1 if msiexec cannot
    /// start, otherwise msiexec's code.
    /// </summary>
    private static int Main(string[] args) {
        if (args.Length != 1 || !args[0].Equals("remove-openvpn-gui", StringComparison.OrdinalIgnoreCase)) {
            Console.Error.WriteLine("Usage: DravoRio.InstallerHelper.exe remove-openvpn-gui");
            return 2;
        }

        var productCode = FindOpenVpnProductCode();
        if (productCode == null) {
            Console.WriteLine("No installed OpenVPN MSI product found.");
            return 0;
        }

        Console.WriteLine($"Removing OpenVPN GUI features from {productCode}");
        // REMOVE drops only the listed features and leaves the rest of the product installed.
        using var process = Process.Start(new ProcessStartInfo {
            FileName = "msiexec.exe",
            UseShellExecute = false,
            ArgumentList = {
                "/i",
                productCode,
                "REMOVE=OpenVPN.GUI,OpenVPN.GUI.OnLogon",
                "/qn",
                "/norestart",
            },
        });

        if (process == null) {
            Console.Error.WriteLine("Failed to start msiexec.");
            return 1;
        }

        process.WaitForExit();
        // 3010 is the standard MSI success code that asks for a reboot, which /norestart deferred.
        if (process.ExitCode == 0 || process.ExitCode == 3010) {
            Console.WriteLine("OpenVPN GUI migration completed.");
            return 0;
        }

        Console.Error.WriteLine($"OpenVPN GUI migration failed with MSI exit code {process.ExitCode}.");
        return process.ExitCode;
    }

    internal static string? FindOpenVpnProductCode() {
        string[] roots = [
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        ];

        foreach (var root in roots) {
            using var uninstallRoot = Registry.LocalMachine.OpenSubKey(root);
            if (uninstallRoot == null) continue;

            foreach (var name in uninstallRoot.GetSubKeyNames()) {
                using var subKey = uninstallRoot.OpenSubKey(name);
                var displayName = subKey?.GetValue("DisplayName") as string;
                if (displayName == null || !displayName.StartsWith("OpenVPN", StringComparison.OrdinalIgnoreCase)) continue;

                // Only a GUID key name is a product code, so a matching non-GUID key is skipped
                // and scanning continues.
                if (Guid.TryParse(name, out _)) return name;
            }
        }

        return null;
    }
}
