using System;
using Microsoft.Win32;

namespace DravoRio.App.Services
{
    /// <summary>
    /// Start with Windows, through the current user's Run key: this executable with --startup,
    /// which App.OnLaunched reads to start hidden in the tray.
    /// </summary>
    internal sealed class StartupManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "DravoRio";

        public bool IsEnabled
        {
            get
            {
                using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                return runKey?.GetValue(ValueName) is string;
            }
        }

        public void SetEnabled(bool enabled)
        {
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (enabled)
            {
                runKey.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --startup");
            }
            else
            {
                runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
    }
}
