/*
 * Starts installers either with the worker's own token or, for per-user installers, with a copy of
 * the token of the process owning the desktop shell window. That token must belong to the same
 * account and must not be an administrator. The limited start builds a quoted command line and
 * creates the process suspended with that token. It opens a Process object on it while its handle
 * is still held, then resumes it. AccessGrant adds one allow rule to a file or folder and removes
 * exactly that rule on dispose.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace RENLAVO.Backup.PackageUpdates;

// A started installer; its process object stays open until disposed, so its id is not reused meanwhile.
internal sealed class PackageInstallerExecution(Process process) : IDisposable
{
    internal int Id => process.Id;
    internal DateTime StartTime => process.StartTime;
    internal int ExitCode => process.ExitCode;
    internal Task WaitForExitAsync() => process.WaitForExitAsync();
    public void Dispose() => process.Dispose();
}

// Gives one account a right on a file or folder until disposed.
internal sealed class AccessGrant : IDisposable
{
    private readonly FileSystemInfo target;
    private readonly FileSystemAccessRule rule;

    internal AccessGrant(string path, SecurityIdentifier account, FileSystemRights rights, bool folder = false)
    {
        target = folder ? new DirectoryInfo(path) : new FileInfo(path);
        rule = new(account, rights, folder ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None,
            PropagationFlags.None, AccessControlType.Allow);
        // The rule is kept in a field so that Dispose removes this exact rule and leaves other
        // entries alone.
        Change(security => security.AddAccessRule(rule));
    }

    private void Change(Action<FileSystemSecurity> edit)
    {
        // The ACL is read, edited and written back whole, for a folder or a file depending on how
        // the grant was built.
        if (target is DirectoryInfo directory) { DirectorySecurity s = directory.GetAccessControl(); edit(s); directory.SetAccessControl(s); }
        else { FileInfo file = (FileInfo)target; FileSecurity s = file.GetAccessControl(); edit(s); file.SetAccessControl(s); }
    }

    public void Dispose() => Change(security => security.RemoveAccessRuleSpecific(rule));
}

// Machine installers start with the worker's token; user installers with the signed-in user's limited desktop-shell token.
internal static class PackageInstallerLauncher
{
    /// <summary>
    /// Takes the shell token and drops it at once, so a missing desktop or wrong account fails here
    /// with the same errors Start would raise.
    /// </summary>
    internal static void DemandUserLaunchReady() { using SafeAccessTokenHandle token = ShellToken(); }

    internal static IDisposable AllowUserRead(string path)
        => new AccessGrant(path, WindowsIdentity.GetCurrent().User!, FileSystemRights.ReadAndExecute);

    internal static PackageInstallerExecution Start(ProcessStartInfo info, bool limitedToken)
    {
        if (!limitedToken) return new(Process.Start(info) ?? throw new IOException("The reviewed installer could not be started."));
        using SafeAccessTokenHandle token = ShellToken();
        StartupInfo startup = new() { Size = Marshal.SizeOf<StartupInfo>() };
        // Each argument, the program path first, passes unchanged if it is non-empty and has no
        // space, tab or quote. Otherwise it is quoted, with the backslashes before a quote or the
        // end doubled and the quote escaped. So a"b becomes "a\"b", and C:\My Dir\ becomes "C:\My
        // Dir\\".
        string command = string.Join(" ", info.ArgumentList.Prepend(info.FileName)
            .Select(a => a.Length > 0 && a.IndexOfAny([' ', '\t', '"']) < 0 ? a : "\"" + System.Text.RegularExpressions.Regex.Replace(a, @"(\\*)(""|\z)",
                m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "\"" ? "\\\"" : "")) + "\""));
        // Suspended until this worker holds the process open.
        if (!CreateProcessWithTokenW(token, 0, null, new(command), 0x08000404, IntPtr.Zero, info.WorkingDirectory, ref startup, out ProcessInformation created))
            throw new Win32Exception();
        using SafeProcessHandle processHandle = new(created.Process, true), threadHandle = new(created.Thread, true);
        // The handle from CreateProcessWithTokenW still keeps the new process alive here, so this
        // id cannot yet belong to another process.
        Process process = Process.GetProcessById(created.ProcessId);
        // Reading Handle makes the Process object open and keep its own handle before the handles
        // from CreateProcessWithTokenW are closed at the end of the method.
        _ = process.Handle;
        // ResumeThread returns (DWORD)-1 on failure. In that case the process stays suspended and
        // the error is thrown.
        if (ResumeThread(threadHandle) == uint.MaxValue) throw new Win32Exception();
        return new(process);
    }

    private static SafeAccessTokenHandle ShellToken()
    {
        // A result of 0 means there is no shell window to take an owner from, so there is no
        // signed-in desktop.
        if (GetWindowThreadProcessId(GetShellWindow(), out uint shell) == 0)
            throw new IOException("No signed-in desktop is available for a limited-token installer.");
        using SafeProcessHandle process = OpenProcess(0x1000, false, shell);
        if (process.IsInvalid || !OpenProcessToken(process, 0x000A, out SafeAccessTokenHandle shellToken)) throw new Win32Exception();
        using (shellToken)
        {
            using WindowsIdentity user = new(shellToken.DangerousGetHandle());
            // The shell's token must be this worker's own account and must not have the
            // Administrators role, so the installer runs with that user's limited rights.
            if (user.User != WindowsIdentity.GetCurrent().User || new WindowsPrincipal(user).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("The desktop shell is not this user's limited session.");
            // The copy is returned to the caller, who disposes it. The original shell token is
            // closed by the using block.
            if (!DuplicateTokenEx(shellToken, 0x018B, IntPtr.Zero, 2, 1, out SafeAccessTokenHandle primary)) throw new Win32Exception();
            return primary;
        }
    }

    /// <summary>
    /// Mirrors the Win32 STARTUPINFOW layout field by field, with Unicode strings. Start sets only
    /// Size, which is taken from the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size; public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2; public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public IntPtr Process, Thread; public int ProcessId, ThreadId; }

    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll", SetLastError = true)] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(SafeProcessHandle thread);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes, int level, int type, out SafeAccessTokenHandle duplicate);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token, int logonFlags, string? application, System.Text.StringBuilder commandLine,
        int creationFlags, IntPtr environment, string? currentDirectory, ref StartupInfo startup, out ProcessInformation information);
}
