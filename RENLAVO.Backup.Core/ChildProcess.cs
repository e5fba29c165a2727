/*
 * Starts a program with redirected input, output and error, reads both output streams at the same
 * time line by line, and returns the exit code with the captured text. One linked token combines
 * the caller's token, the optional timeout and an output overflow, and any of them ends the wait
 * and kills the child; the catch then decides which exception the caller sees.
 */
using System.Diagnostics;
using System.Text;

namespace RENLAVO.Backup.Core;

// Runs a helper program with bounded, streamed output; the child is killed when the caller cancels.
public static class ChildProcess
{
    public static async Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null, CancellationToken token = default,
        Action<string>? line = null, string? standardInput = null, int outputCapacity = 8 * 1024 * 1024,
        TimeSpan? timeout = null, int errorCapacity = 1024 * 1024, bool throwOnFailure = false,
        Action<int>? onProcessStarted = null, bool runAtLowPriority = false, bool linesOnly = false,
        bool runInProcessGroup = false)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        if (environment is not null) foreach (var (name, value) in environment) info.Environment[name] = value;
        // Cancelled by the caller's token, by the timeout, or by ReadOutput on overflow.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (timeout is { } limit) deadline.CancelAfter(limit);
        using var process = Process.Start(info) ?? throw new IOException($"{Path.GetFileName(executable)} could not be started.");
        onProcessStarted?.Invoke(process.Id);
        if (runAtLowPriority) try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        var output = new StringBuilder();
        var error = new StringBuilder();
        bool overflow = false;
        // The callback sees every line the child writes, standard error included (rclone logs there), one at a time.
        void Line(string text) { if (line is not null) lock (error) line(text); }
        async Task ReadOutput()
        {
            while (await process.StandardOutput.ReadLineAsync(deadline.Token) is { } text)
            {
                Line(text);
                // With linesOnly the callback still gets each line but nothing is buffered, so the
                // returned output is empty.
                if (linesOnly) continue;
                // Standard output over capacity is an error: with the default 8 MiB, a line that
                // would push the buffer past 8388608 characters, newline included, sets overflow
                // and stops the run.
                if (output.Length + text.Length + 1 > outputCapacity) { overflow = true; deadline.Cancel(); return; }
                output.Append(text).Append('\n');
            }
        }
        async Task ReadError()
        {
            while (await process.StandardError.ReadLineAsync(deadline.Token) is { } text)
            {
                Line(text);
                // Standard error is capped differently: lines past errorCapacity are dropped and
                // reading continues.
                lock (error) if (error.Length + text.Length + 1 <= errorCapacity) error.Append(text).Append('\n');
            }
        }
        try
        {
            // Both readers start before input is written, so a child that fills its output pipe
            // while input is pending cannot stall the exchange.
            var reading = Task.WhenAll(ReadOutput(), ReadError());
            try
            {
                if (standardInput is not null) await process.StandardInput.WriteAsync(standardInput.AsMemory(), deadline.Token);
                // Input is closed even when none is given, so the child sees end of input; an
                // IOException from a child that already exited is ignored.
                process.StandardInput.Close();
            }
            catch (IOException) { }
            await reading;
            await process.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            // With runInProcessGroup the child's descendants are killed as well.
            try { process.Kill(runInProcessGroup); } catch (InvalidOperationException) { }
            if (overflow) throw new InvalidDataException($"{Path.GetFileName(executable)} returned more output than expected.");
            // Overflow takes precedence; a cancelled caller token surfaces as cancellation; any
            // other cancellation must have come from the timeout.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException($"{Path.GetFileName(executable)} did not finish in time.");
        }
        var result = new ProcessResult(process.ExitCode, output.ToString(), error.ToString());
        // With throwOnFailure a nonzero exit becomes an IOException carrying the trimmed error
        // text; otherwise the caller checks ExitCode.
        if (throwOnFailure && result.ExitCode != 0)
            throw new IOException($"{Path.GetFileName(executable)} failed with exit code {result.ExitCode}: {result.Error.Trim()}");
        return result;
    }
}
