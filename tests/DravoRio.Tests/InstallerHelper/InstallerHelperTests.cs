/*
 * Runs the installer helper against a temporary folder tree that stands in for the registry, named
 * by DRAVORIO_REGISTRY_ROOT, with a stub msiexec placed first on PATH. Install lays out an
 * uninstall key as nested folders holding a DisplayName file. RunHelper calls the non-public
 * static Main by reflection and returns its exit code. Dispose puts PATH back and deletes the
 * folder tree.
 */
using System.Reflection;

namespace DravoRio.Tests.InstallerHelper;

/// <summary>The helper on the registry and msiexec stand-ins, in a registry folder of each test's own.</summary>
public sealed class InstallerHelperTests : IDisposable
{
    private const string Native = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Wow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Code = "{1A2B3C4D-0000-4000-8000-00000000ABCD}";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh registry folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("dravorio-registry-").FullName;
    /// <summary>
    /// Captured before the constructor changes PATH, so that Dispose can restore the original
    /// value.
    /// </summary>
    private readonly string? path = Environment.GetEnvironmentVariable("PATH");

    public InstallerHelperTests()
    {
        Environment.SetEnvironmentVariable("DRAVORIO_REGISTRY_ROOT", root);
        // Climbs five folders up from the test output folder to reach the msiexec stub.
        var msiexec = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/msiexec"));
        // A colon-separated PATH puts the stub ahead of any real msiexec.
        Environment.SetEnvironmentVariable("PATH", msiexec + ":" + path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        Directory.Delete(root, recursive: true);
    }

    private string Install(string uninstallRoot, string name, string displayName)
    {
        // For Native and Code this gives
        // root/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/{1A2B3C4D-0000-4000-8000-00000000ABCD}.
        var key = Path.Combine([root, "HKEY_LOCAL_MACHINE", .. uninstallRoot.Split('\\'), name]);
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "DisplayName"), displayName + "\n");
        return key;
    }

    /// <summary>
    /// The args array is wrapped in an object array so that Invoke passes it as Main's single
    /// parameter.
    /// </summary>
    private static int RunHelper(params string[] args) =>
        (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    [Theory]
    [InlineData(Native)]
    [InlineData(Wow)]
    public void ProductIsFoundUnderEitherUninstallKey(string uninstallRoot)
    {
        Install(uninstallRoot, "Other", "Some other program");
        Install(uninstallRoot, Code, "OpenVPN 2.6.12-I001 amd64");

        Assert.Equal(Code, Program.FindOpenVpnProductCode());
    }

    [Fact]
    public void NonGuidOpenVpnEntryIsSkippedForAGuidOne()
    {
        // A key named OpenVPN is not a GUID, so it must be passed over even though its display
        // name matches.
        Install(Native, "OpenVPN", "OpenVPN");
        Install(Wow, Code, "openvpn 2.5");

        Assert.Equal(Code, Program.FindOpenVpnProductCode());
    }

    [Fact]
    public void NothingInstalledExitsZero()
    {
        // The only entry is not a GUID, so there is nothing to remove and the exit code is still
        // 0.
        Install(Native, "OpenVPN", "OpenVPN");

        Assert.Equal(0, RunHelper("remove-openvpn-gui"));
    }

    [Theory]
    [InlineData]
    [InlineData("remove")]
    [InlineData("remove-openvpn-gui", "extra")]
    public void WrongUsageExitsTwo(params string[] args) => Assert.Equal(2, RunHelper(args));

    [Fact]
    public void FoundProductHasItsGuiFeaturesRemovedThroughMsiexec()
    {
        var key = Install(Native, Code, "OpenVPN 2.6");

        // The command is given in upper case. The msiexec stub records the removed features in a
        // RemovedFeatures file in the product's key folder.
        Assert.Equal(0, RunHelper("REMOVE-OPENVPN-GUI"));
        Assert.Equal("OpenVPN.GUI,OpenVPN.GUI.OnLogon\n", File.ReadAllText(Path.Combine(key, "RemovedFeatures")));
    }
}
