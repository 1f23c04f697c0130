// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled into the
// installer helper only when it is built off Windows. Keys are folders under
// $DRAVORIO_REGISTRY_ROOT/HKEY_LOCAL_MACHINE, one sub-folder per key; each string value is a file
// named after the value, holding its text. Names match in any case, as in the registry, and a
// missing key gives null, as the real OpenSubKey does. Only the members the helper calls are here.
namespace Microsoft.Win32;

internal static class Registry
{
    /// <summary>Read on each use, so the folder can change between runs in one process.</summary>
    public static RegistryKey LocalMachine => new(Path.Combine(
        Environment.GetEnvironmentVariable("DRAVORIO_REGISTRY_ROOT") ?? "/nonexistent", "HKEY_LOCAL_MACHINE"));
}

internal sealed class RegistryKey(string folder) : IDisposable
{
    public RegistryKey? OpenSubKey(string name)
    {
        var path = folder;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            path = Find(path, part, Directory.EnumerateDirectories);
            if (path is null)
            {
                return null;
            }
        }

        return new RegistryKey(path);
    }

    public string[] GetSubKeyNames() => Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray()!;

    public object? GetValue(string? name)
    {
        var file = Find(folder, name ?? string.Empty, Directory.EnumerateFiles);
        return file is null ? null : File.ReadAllText(file).TrimEnd('\r', '\n');
    }

    public void Dispose()
    {
    }

    private static string? Find(string parent, string name, Func<string, IEnumerable<string>> entries) =>
        Directory.Exists(parent)
            ? entries(parent).FirstOrDefault(entry => Path.GetFileName(entry).Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;
}
