/*
 * Checks that UserPreferencesStore writes the appearance, the sign-in reconnect flag and the
 * connection resume state to a JSON file. Values set on one instance must be read back by a fresh
 * instance on the same path, and a missing or malformed file must give the defaults. Each test
 * instance gets its own temporary folder, deleted on dispose, so no two tests share a file.
 */
using DravoRio.App.Models;
using DravoRio.App.Services;

namespace DravoRio.Tests.App;

public sealed class UserPreferencesStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("dravorio-preferences-").FullName;

    /// <summary>
    /// The DravoRio sub-folder does not exist at first, so the first test relies on the store
    /// creating it when it writes, while the malformed-file case creates it by hand.
    /// </summary>
    private string FilePath => Path.Combine(folder, "DravoRio", "preferences.json");

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void SettingsAndTheResumeStateSurviveANewStore()
    {
        var store = new UserPreferencesStore(FilePath);
        store.SetAppearance(AppearancePreference.Dark);
        store.SetReconnectOnWindowsSignIn(true);
        store.RememberConnectedServer("de-1", "Berlin 1");

        var reopened = new UserPreferencesStore(FilePath);

        Assert.Equal(AppearancePreference.Dark, reopened.Appearance);
        Assert.True(reopened.ReconnectOnWindowsSignIn);
        Assert.Equal(new ConnectionResumeState(true, "de-1", "Berlin 1"), reopened.ResumeState);

        // Clearing the resume state must leave the other settings in place: a fresh store sees no
        // resume but still reads the Dark appearance.
        reopened.ClearConnectionResume();

        Assert.False(new UserPreferencesStore(FilePath).ResumeState.ShouldResume);
        Assert.Equal(AppearancePreference.Dark, new UserPreferencesStore(FilePath).Appearance);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrUnreadableFileGivesTheDefaults(string? content)
    {
        if (content is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, content);
        }

        var store = new UserPreferencesStore(FilePath);

        Assert.Equal(AppearancePreference.System, store.Appearance);
        Assert.False(store.ReconnectOnWindowsSignIn);
        Assert.Equal(new ConnectionResumeState(false, null, null), store.ResumeState);
    }
}
