using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

// Windows' built-in SQLite (winsqlite3) is the system's libsqlite3 elsewhere.
static class NativeLibraries
{
    /// <summary>
    /// Returning zero hands every other library back to default resolution; only the SQLite name is
    /// redirected off Windows.
    /// </summary>
    [ModuleInitializer]
    internal static void Map() => NativeLibrary.SetDllImportResolver(typeof(NativeLibraries).Assembly, (name, _, _) =>
        name == "winsqlite3.dll" && !OperatingSystem.IsWindows() ? NativeLibrary.Load("libsqlite3.so.0") : 0);
}
