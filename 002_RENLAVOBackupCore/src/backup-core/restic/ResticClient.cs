using System.Text.Json;

namespace RENLAVO.Backup.Core;

public sealed record ProcessResult(int ExitCode, string Output, string Error);

public sealed record ResticRequest(string Executable, string Repository, string Password,
    string CacheDirectory, AppSettings Settings, IReadOnlyList<string> Arguments)
{
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
    public string? RcloneExecutable { get; init; }
}

public sealed class ResticException : IOException
{
    public ResticException(int code, string message) : base(message) => ExitCode = code;
    public int ExitCode { get; }
}
