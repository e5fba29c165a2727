/*
 * Runs one package maintenance command per process and writes a single JSON result to standard
 * output. With two arguments, a broker prepare, install or verify step runs and its response is
 * printed. With the lone "--discover" argument, a bounded JSON inventory request is read from
 * standard input, validated, answered by a catalog session and printed as a size-checked report.
 * Any other failure, except out-of-memory or stack overflow, prints a limited report and returns
 * exit code 1.
 */
using System.Text;
using System.Text.Json;
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.PackageMaintenance;
using RENLAVO.Backup.PackageUpdates;

async Task<int> Run(string[] args)
{
    // Prepare gets 18 minutes and every other command gets 2, for example "--discover" including
    // its stdin read.
    int deadlineMinutes = args.Length >= 1 && args[0] == "--broker-prepare" ? 18 : 2;
    using CancellationTokenSource deadline = new(TimeSpan.FromMinutes(deadlineMinutes));

    try
    {
        // Exactly two arguments are needed here; any other shape falls through to the discover
        // check and is rejected.
        if (args.Length == 2 && args[0] is "--broker-prepare" or "--broker-install" or "--broker-verify")
        {
            DeviceBrokerResponse response = args[0] switch
            {
                "--broker-prepare" => await PackageBrokerWorker.Prepare(args[1], deadline.Token).ConfigureAwait(false),
                "--broker-install" => await PackageBrokerWorker.Install(args[1]).ConfigureAwait(false),
                _ => await PackageBrokerWorker.Verify(args[1], deadline.Token).ConfigureAwait(false)
            };
            Console.WriteLine(JsonSerializer.Serialize(response, DeviceBrokerProtocol.Json));
            return 0;
        }

        if (args.Length != 1 || args[0] != "--discover")
            throw new InvalidDataException("Unsupported package maintenance command.");

        StringBuilder input = new();
        char[] buffer = new char[4096];
        while (true)
        {
            // A read of zero characters marks end of input.
            int read = await Console.In.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
            if (read == 0)
                break;
            // The character count never exceeds the UTF-8 byte count, so this stops oversized
            // input early without buffering all of it.
            if (input.Length + read > PackageUpdateProtocol.MaximumInputBytes)
                throw new InvalidDataException("The package inventory request exceeded its bounded size.");
            input.Append(buffer, 0, read);
        }
        string requestJson = input.ToString();
        // Non-ASCII text can pass the character check: 3,000 'é' characters are 6,000 UTF-8 bytes.
        if (Encoding.UTF8.GetByteCount(requestJson) > PackageUpdateProtocol.MaximumInputBytes)
            throw new InvalidDataException("The package inventory request exceeded its bounded size.");
        // Whitespace-only input becomes a default request, while a literal JSON null throws.
        PackageInventoryRequest request = requestJson.Trim().Length == 0
            ? new PackageInventoryRequest()
            : JsonSerializer.Deserialize<PackageInventoryRequest>(requestJson, PackageUpdateProtocol.Json)
              ?? throw new InvalidDataException("Empty package inventory request.");
        PackageUpdateProtocol.Validate(request);
        PackageCatalogSession catalog = await PackageCatalogSession.OpenAsync(deadline.Token).ConfigureAwait(false);
        PackageInventoryReport report = await catalog.DiscoverAsync(request, deadline.Token).ConfigureAwait(false);
        string reportJson = JsonSerializer.Serialize(report, PackageUpdateProtocol.Json);
        if (Encoding.UTF8.GetByteCount(reportJson) > PackageUpdateProtocol.MaximumOutputBytes)
            throw new InvalidDataException("Package inventory exceeded its bounded response size.");
        Console.WriteLine(reportJson);
        return 0;
    }
    catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
    {
        // Cancellation from the deadline gets its own issue text, separate from other errors.
        PackageInventoryReport limited = new()
        {
            Completed = false,
            Limited = true,
            Scope = "The bounded official WinGet package inspection was unavailable. No installer was launched.",
            Issues = [exception is OperationCanceledException
                ? "The package inspection reached its time limit."
                : "Official package metadata could not be inspected without interaction."]
        };
        Console.WriteLine(JsonSerializer.Serialize(limited, PackageUpdateProtocol.Json));
        return 1;
    }
}

return await Run(args);
