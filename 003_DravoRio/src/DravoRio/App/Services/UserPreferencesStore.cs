using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DravoRio.App.Models;

namespace DravoRio.App.Services
{
    /// <summary>
    /// The user's settings and connection resume state, kept as JSON under
    /// LocalApplicationData\DravoRio and written on each change. A missing or unreadable file gives
    /// the defaults.
    /// </summary>
    internal sealed class UserPreferencesStore
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
            WriteIndented = true
        };

        private readonly string path;
        private Preferences current;

        public UserPreferencesStore()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DravoRio", "preferences.json"))
        {
        }

        internal UserPreferencesStore(string path)
        {
            this.path = path;
            current = Load(path);
        }

        public AppearancePreference Appearance => current.Appearance;

        public bool ReconnectOnWindowsSignIn => current.ReconnectOnWindowsSignIn;

        public ConnectionResumeState ResumeState => current.Resume ?? ConnectionResumeState.None;

        public void SetAppearance(AppearancePreference appearance) => Save(current with { Appearance = appearance });

        public void SetReconnectOnWindowsSignIn(bool enabled) => Save(current with { ReconnectOnWindowsSignIn = enabled });

        public void RememberConnectedServer(string serverId, string? serverDisplayName) =>
            Save(current with { Resume = new ConnectionResumeState(true, serverId, serverDisplayName) });

        public void ClearConnectionResume() => Save(current with { Resume = ConnectionResumeState.None });

        /// <summary>Unchanged values are not written again: the status poll remembers its server every 2 s.</summary>
        private void Save(Preferences next)
        {
            if (next == current)
            {
                return;
            }

            current = next;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(current, Json));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The setting still applies for this run.
            }
        }

        private static Preferences Load(string path)
        {
            try
            {
                return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), Json) ?? new Preferences();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return new Preferences();
            }
        }

        private sealed record Preferences(
            AppearancePreference Appearance = AppearancePreference.System,
            bool ReconnectOnWindowsSignIn = false,
            ConnectionResumeState? Resume = null);
    }
}
