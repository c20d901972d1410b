// Stand-in for the Windows registry (Microsoft.Win32.Registry) off Windows.
// HKLM is the folder HKLM under VELRIRO_STUBS_DIR: each key a folder, each value a file in it holding the value's text.
using Velriro.WindowsStubs;

namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey LocalMachine => new(Path.Combine(StubRoot.Path, "HKLM"), writable: false);
}

public enum RegistryValueKind
{
    String = 1
}

public sealed class RegistryKey : IDisposable
{
    private readonly string _folder;
    private readonly bool _writable;

    internal RegistryKey(string folder, bool writable)
    {
        _folder = folder;
        _writable = writable;
    }

    /// <summary>
    /// Opens a subkey read-only; null where it does not exist.
    /// </summary>
    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, writable: false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var folder = Path.Combine(_folder, name.Replace('\\', Path.DirectorySeparatorChar));
        return Directory.Exists(folder) ? new RegistryKey(folder, writable) : null;
    }

    /// <summary>
    /// The value's text; null where the value does not exist.
    /// </summary>
    public object? GetValue(string name)
    {
        var file = Path.Combine(_folder, name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        if (!_writable)
        {
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }

        File.WriteAllText(Path.Combine(_folder, name), value.ToString());
    }

    public void Dispose()
    {
    }
}
