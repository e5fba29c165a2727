/*
 * Runs an external rclone executable to manage cloud backup connections. It creates a
 * per-connection encrypted rclone config through an interactive sign-in, reads quota and folder
 * sizes, and probes whether folders exist. It also publishes new repository seeds and stages,
 * audits and purges repositories for deletion. Each command goes through ChildProcess.RunAsync
 * with an environment from EnvironmentFor, which points rclone at the connection's config file
 * under the state store's cloud directory and supplies the decrypted config password. Connection
 * records live in the StateStore and are re-read on each call, so most operations refuse a
 * connection that has since been disabled. Remote paths are all under the rclone remote named
 * backup.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace RENLAVO.Backup.Core;

public sealed class CloudService(StateStore store, string executable)
{
    private StateStore store = store;
    /// <summary>
    /// Resolved to an absolute path once, at construction; ConnectAsync also looks for the Google
    /// OAuth JSON in this binary's directory.
    /// </summary>
    public string Executable { get; } = Path.GetFullPath(executable);

    /// <summary>
    /// The \A and \z anchors make the whole id exactly 32 lowercase hex characters, so a trailing
    /// newline, a separator or .. cannot reach the combined path; the result is the store
    /// directory, then cloud, then the id plus .conf.
    /// </summary>
    public string ConfigPath(string id)
    {
        if (!Regex.IsMatch(id, "\\A[a-f0-9]{32}\\z")) throw new InvalidDataException("Invalid cloud connection identity.");
        return Path.Combine(store.DirectoryPath, "cloud", id + ".conf");
    }
    /// <summary>
    /// Trims whitespace, turns backslashes into slashes, then trims slashes before checking. For
    /// example, ' \Backups\Laptop/ ' becomes 'Backups/Laptop', while 'a/../b', 'a//b' and 'a /b'
    /// throw because of the '..', empty and space-ending segments.
    /// </summary>
    public static string ValidateFolder(string folder)
    {
        folder = folder.Trim().Replace('\\', '/').Trim('/');
        if (folder.Length is < 1 or > 160 || folder.Any(c => char.IsControl(c) || ":*?\"<>|".Contains(c)) || folder.Split('/').Any(s => s is "" or "." or ".." || s.EndsWith(' ') || s.EndsWith('.'))) throw new ArgumentException("Use a cloud folder name of up to 160 characters, without reserved characters or parent-directory references.");
        return folder;
    }
    /// <summary>
    /// For example, CloudFolder 'Backups/Laptop' gives 'rclone:backup:Backups/Laptop'; an invalid
    /// folder throws here rather than later.
    /// </summary>
    public static string Repository(BackupJob job) => "rclone:backup:" + ValidateFolder(job.CloudFolder);
    /// <summary>
    /// An unknown id simply yields false.
    /// </summary>
    public bool IsEnabled(string id) => store.Read().CloudConnections.Any(c => c.Id == id && c.Enabled);

    /// <summary>
    /// Skips the Enabled check that the public overload applies. Before handing out the decrypted
    /// password, it requires one of the first four lines to equal exactly the RCLONE_ENCRYPT_V0:
    /// header. RCLONE_ASK_PASSWORD=false makes rclone fail instead of prompting, GOMAXPROCS and
    /// GOMEMLIMIT limit Go parallelism and memory, and the dictionary is returned mutable so
    /// ConnectAsync can change the log level.
    /// </summary>
    private Dictionary<string, string> EnvironmentFor(CloudConnection connection)
    {
        string path = ConfigPath(connection.Id);
        PathSafety.NoReparseAncestors(path);
        if (!File.Exists(path) || !File.ReadLines(path).Take(4).Contains("RCLONE_ENCRYPT_V0:"))
            throw new IOException("The encrypted cloud connection is missing or invalid. Reconnect the account in Settings.");
        return new Dictionary<string, string>
        {
            ["RCLONE_CONFIG"] = path,
            ["RCLONE_CONFIG_PASS"] = SecretProtection.Unprotect(connection.ProtectedConfigPassword),
            ["RCLONE_ASK_PASSWORD"] = "false",
            ["RCLONE_LOG_LEVEL"] = "ERROR",
            ["RCLONE_RETRIES"] = "2",
            ["RCLONE_LOW_LEVEL_RETRIES"] = "3",
            ["RCLONE_CONTIMEOUT"] = "20s",
            ["RCLONE_TIMEOUT"] = "2m",
            ["RCLONE_USER_AGENT"] = "DD-Backup/0.2 rclone",
            ["GOMAXPROCS"] = "2",
            ["GOMEMLIMIT"] = "128MiB"
        };
    }
    /// <summary>
    /// SingleOrDefault also throws if two enabled records share the id; a missing or disabled one
    /// becomes the IOException.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentFor(string id)
    {
        var connection = store.Read().CloudConnections.SingleOrDefault(c => c.Id == id && c.Enabled) ?? throw new IOException("This cloud connection is disabled or unavailable. Enable or reconnect it in Settings.");
        return EnvironmentFor(connection);
    }
    /// <summary>
    /// Single throws when the id is absent, so toggling an unknown connection fails rather than
    /// doing nothing.
    /// </summary>
    public void SetEnabled(string id, bool enabled) => store.Update(s => s.CloudConnections.Single(c => c.Id == id).Enabled = enabled);
    public async Task<CloudQuota> GetQuotaAsync(string id, CancellationToken token)
    {
        // The linked source fires on the caller's cancellation or after 25 seconds, whichever
        // comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        var result = await ChildProcess.RunAsync(Executable, ["about", "backup:", "--json", "--ask-password=false"], EnvironmentFor(id), deadline.Token);
        if (result.ExitCode != 0) throw new IOException("Cloud capacity could not be read. Reconnect or check the provider.");
        using var document = JsonDocument.Parse(result.Output);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new IOException("Cloud capacity could not be read. Reconnect or check the provider.");
        // Each quota field becomes null unless it is a non-negative number that fits a long, so a
        // provider that omits a field or reports a fraction yields an unknown value instead of an
        // error.
        long? Value(string key) => document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number >= 0 ? number : null;
        return new CloudQuota(Value("total"), Value("used"), Value("free"));
    }
    public async Task<long> FolderSizeAsync(string id, string folder, CancellationToken token)
    {
        var result = await ChildProcess.RunAsync(Executable, ["size", "backup:" + ValidateFolder(folder), "--json", "--ask-password=false"], EnvironmentFor(id), token, null, null, 16 * 1024 * 1024, null, 4 * 1024 * 1024, false, null, true);
        if (result.ExitCode != 0) throw new IOException("Backup storage usage could not be read. Check the cloud connection.");
        using var document = JsonDocument.Parse(result.Output);
        // A missing or negative bytes value is reported with the same message as a failed command.
        if (!document.RootElement.TryGetProperty("bytes", out var bytes) || !bytes.TryGetInt64(out var size) || size < 0) throw new IOException("Backup storage usage could not be read. Check the cloud connection.");
        return size;
    }

    /// <summary>
    /// Drives rclone's non-interactive config state machine: an encrypted empty config is created,
    /// then config create and repeated config update --continue calls each return a State token and
    /// the next Option. Answers come from fixed rules, the ask callback, or automatically for a
    /// lone drive. On success the connection is enabled and, only when previousConnectionId is
    /// null, added to the store. A reconnect returns it without storing it.
    /// </summary>
    public async Task<CloudConnection> ConnectAsync(string provider, string name, Func<CloudQuestion, Task<string?>> ask, Action<Uri> openSignIn, CancellationToken token, string? previousConnectionId = null)
    {
        token.ThrowIfCancellationRequested();
        CloudProviders.Get(provider);
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80) throw new ArgumentException("Enter a connection name of up to 80 characters.");
        // Only new connections are limited to one per provider; the same check runs again inside
        // store.Update on success, catching a connection added while the user was signing in.
        if (previousConnectionId is null && store.Read().CloudConnections.Any(c => c.Provider == provider)) throw new InvalidOperationException("This service already has a connection. Manage it in Settings.");
        // 32 random bytes, Base64-encoded to 44 characters, become the config encryption password;
        // only its protected form is kept on the connection.
        string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var connection = new CloudConnection { Name = name.Trim(), Provider = provider, ProtectedConfigPassword = SecretProtection.Protect(password) };
        // ConfigPath validates the new id's format before any directory is created.
        string config = ConfigPath(connection.Id);
        PathSafety.NoReparseAncestors(config);
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // Set only immediately before the successful return; the finally block deletes the config
        // whenever it is still false.
        var completed = false;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The ten minutes cover the whole sign-in, including time spent waiting on the user in
        // ask.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
        // Empty means no earlier drive is known, which later changes the OneDrive prompt.
        var previousDriveId = provider == "onedrive" && previousConnectionId is not null ? await ReadPreviousOneDriveId(previousConnectionId, timeout.Token) : "";
        // Uses a minimal environment because EnvironmentFor would reject the file until it carries
        // the encryption header; rclone reads the password twice from standard input, as entry and
        // confirmation.
        var encryption = await ChildProcess.RunAsync(Executable, ["config", "encryption", "set"], new Dictionary<string, string> { ["RCLONE_CONFIG"] = config, ["RCLONE_LOG_LEVEL"] = "ERROR" }, timeout.Token, standardInput: password + "\n" + password + "\n", outputCapacity: 1024 * 1024);
        if (encryption.ExitCode != 0) throw new IOException("Could not create encrypted cloud credential storage.");
        // Succeeds now that the file is encrypted; the log level is raised from ERROR so more of
        // rclone's output reaches the line callback scanning for the sign-in link.
        var environment = EnvironmentFor(connection);
        environment["RCLONE_LOG_LEVEL"] = "NOTICE";
        // Guarded by a lock in the output callback, so each distinct sign-in URL is passed to
        // openSignIn once even if rclone prints it repeatedly.
        var opened = new HashSet<string>();
        // These keep the authorization local to this machine and stop rclone from opening a
        // browser itself; openSignIn handles that.
        var options = new List<string> { "config_is_local", "true", "config_auth_no_browser", "true" };
        if (provider == "drive")
        {
            // The drive.file scope limits access to files the app creates or opens, and
            // use_trash=false makes rclone deletions permanent.
            options.AddRange(["scope", "drive.file", "use_trash", "false"]);
            var oauth = Path.Combine(Path.GetDirectoryName(Executable)!, "google-drive-oauth.json");
            // When the file is absent no client options are added; when present, both
            // installed.client_id and installed.client_secret must be non-blank strings or setup
            // stops.
            if (File.Exists(oauth))
            {
                using var googleDoc = JsonDocument.Parse(File.ReadAllBytes(oauth));
                if (!googleDoc.RootElement.TryGetProperty("installed", out var googleApp) || !googleApp.TryGetProperty("client_id", out var clientId) || clientId.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(clientId.GetString()) || !googleApp.TryGetProperty("client_secret", out var clientSecret) || clientSecret.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(clientSecret.GetString()))
                    throw new IOException("The Google Drive sign-in configuration is invalid. Reinstall DD Backup or contact support.");
                options.AddRange(["client_id", clientId.GetString()!, "client_secret", clientSecret.GetString()!]);
            }
        }
        var args = new List<string> { "config", "create", "backup", provider };
        args.AddRange(options);
        args.Add("--non-interactive");
        // Caps the exchange at 20 rounds; if rclone is still asking after that, the loop ends and
        // the throw below applies.
        for (int step = 0; step < 20; step++)
        {
            var other = await ChildProcess.RunAsync(Executable, args, environment, timeout.Token, line =>
            {
                // Matches the loopback authorization URL anywhere in a line; several matches in
                // one line are each handled.
                foreach (Match match in Regex.Matches(line, "http://127\\.0\\.0\\.1:53682/auth\\?[^\\s]+"))
                {
                    bool added;
                    lock (opened) added = opened.Add(match.Value);
                    if (added) openSignIn(new Uri(match.Value));
                }
            }, outputCapacity: 2 * 1024 * 1024);
            if (other.ExitCode != 0) throw new IOException("Cloud sign-in did not complete. Try again and check the provider's consent or administrator requirements.");
            // Log text can precede the JSON, so parsing starts at the first brace.
            int jsonStart = other.Output.IndexOf('{');
            if (jsonStart < 0) throw new IOException("Cloud sign-in returned an unexpected response.");
            using var doc = JsonDocument.Parse(other.Output[jsonStart..]);
            string state = doc.RootElement.TryGetProperty("State", out var s) ? s.GetString() ?? "" : "";
            if (doc.RootElement.TryGetProperty("Error", out var error) && !string.IsNullOrWhiteSpace(error.GetString())) throw new IOException("The provider could not finish this connection. Try signing in again.");
            // Missing or empty State means rclone has finished configuring the remote.
            if (state.Length == 0)
            {
                timeout.Token.ThrowIfCancellationRequested();
                // Re-checks that the finished config still carries the encryption header before
                // the connection is marked connected.
                _ = EnvironmentFor(connection);
                connection.Enabled = true;
                connection.Status = "Connected";
                if (previousConnectionId is null) store.Update(s => { if (s.CloudConnections.Any(c => c.Provider == provider)) throw new InvalidOperationException("This service already has a connection. Manage it in Settings."); s.CloudConnections.Add(connection); });
                completed = true;
                return connection;
            }
            var option = doc.RootElement.GetProperty("Option");
            string optionName = option.GetProperty("Name").GetString()!;
            string? answer;
            // config_is_local is always answered true, Google shared drives are declined and
            // OneDrive's type question gets onedrive; every other option goes to the user.
            if (optionName == "config_is_local") answer = "true";
            else if (provider == "drive" && optionName == "config_change_team_drive") answer = "false";
            else if (optionName == "config_type" && provider == "onedrive") answer = "onedrive";
            else
            {
                // ToString keeps numeric or boolean example values usable as answers.
                CloudChoice[] choices = option.TryGetProperty("Examples", out var examples) && examples.ValueKind == JsonValueKind.Array
                    ? [.. examples.EnumerateArray().Select(x => new CloudChoice(x.GetProperty("Value").ToString(), x.GetProperty("Help").GetString() ?? ""))]
                    : [];
                string title = optionName == "config_driveid" ? "Choose your OneDrive" : "Confirm cloud connection";
                string help = optionName == "config_driveid" ? "Select the drive where encrypted DD Backup repositories should be stored." : option.GetProperty("Help").GetString() ?? title;
                string suggested = option.TryGetProperty("Default", out var suggestedElement) ? suggestedElement.ToString() : "";
                bool requireChoice = false;
                if (provider == "onedrive" && optionName == "config_driveid")
                {
                    // Duplicate drive ids collapse to one entry, preferring a 'OneDrive
                    // (personal)' or '(business)' label, then those normal drives sort first. For
                    // example, id X listed as 'ODCMetadataArchive' and as 'OneDrive (personal)'
                    // becomes one 'OneDrive (personal)' choice.
                    choices = [.. choices.GroupBy(c => c.Value, StringComparer.Ordinal).Select(g => g.OrderByDescending(c => IsNormalOneDrive(c.Label)).First()).OrderByDescending(c => IsNormalOneDrive(c.Label))];
                    // A recommendation exists only when exactly one normal drive is offered; with
                    // none or two it stays empty.
                    string recommendedId = choices.Where(c => IsNormalOneDrive(c.Label)).Select(c => c.Value).ToArray() is [{ } onlyDrive] ? onlyDrive : "";
                    // A reconnect whose known earlier drive is missing from the list fails before
                    // the user is asked anything.
                    if (previousDriveId.Length > 0 && !choices.Any(c => c.Value == previousDriveId)) throw new IOException("The original OneDrive was not returned. Sign in with the original Microsoft account. Your existing connection and backups have been kept.");
                    choices = [.. choices.Select(c => c with { Recommended = c.Value == recommendedId, PreviouslyUsed = c.Value == previousDriveId })];
                    help = "For a personal Microsoft account, choose OneDrive (personal). Entries such as ODCMetadataArchive are not the usual files drive. Other libraries remain available if you intentionally use one.";
                    if (previousConnectionId is not null)
                    {
                        help = previousDriveId.Length > 0 ? "Keep the previously used drive selected to reconnect your existing backups. Signing in again does not move backups to another drive." : "Choose the same OneDrive that contains your existing backups. The previous drive could not be read from this PC. Signing in again does not move backups to another drive.";
                        suggested = previousDriveId;
                        // If the earlier drive is unknown, the user must pick explicitly, which
                        // also disables the single-choice automatic answer below.
                        requireChoice = previousDriveId.Length == 0;
                    }
                    else if (recommendedId.Length > 0) suggested = recommendedId;
                }
                // The shared-client question is rewritten with two fixed choices whose values are
                // the string answers rclone expects.
                if (provider == "drive" && optionName == "config_shared_client_id") { title = "Google Drive sign-in"; help = "The shared Google sign-in used by rclone is being retired. Use your own Google OAuth client for reliable access, or continue with shared sign-in while it remains available."; choices = [new("false", "Use my own Google OAuth client"), new("true", "Continue with shared sign-in")]; }
                // A lone drive is taken without asking unless a choice is required. Otherwise the
                // question is exclusive for a non-empty OneDrive drive list or an option flagged
                // Exclusive, and secret for client_secret or IsPassword options. WaitAsync ends
                // the wait at the deadline even if ask never completes.
                answer = optionName == "config_driveid" && choices.Length == 1 && !requireChoice ? choices[0].Value : await ask(new CloudQuestion(title, help, suggested, choices, provider == "onedrive" && optionName == "config_driveid" && choices.Length > 0 || option.TryGetProperty("Exclusive", out var exclusive) && exclusive.GetBoolean(), optionName == "client_secret" || option.TryGetProperty("IsPassword", out var secret) && secret.GetBoolean()) { RequireChoice = requireChoice }).WaitAsync(timeout.Token);
                // Rejects any answer that is not one of the drive ids rclone offered.
                if (provider == "onedrive" && optionName == "config_driveid" && answer is not null && !choices.Any(c => c.Value == answer)) throw new IOException("Choose one of the OneDrive drives returned by Microsoft.");
            }
            // ask returning null means the user cancelled.
            if (answer is null) throw new OperationCanceledException("Cloud connection cancelled.", token);
            // Each later round resends the creation options together with the returned State and
            // this answer.
            args = ["config", "update", "backup", .. options, "--non-interactive", "--continue", "--state", state, "--result", answer];
        }
        throw new IOException("Cloud setup requested too many steps. No connection was enabled.");
        }
        finally
        {
            // Runs on every exit, including exceptions and cancellation, so a failed attempt
            // leaves no config file behind.
            if (!completed && File.Exists(config)) File.Delete(config);
        }
    }

    /// <summary>
    /// Both labels are compared trimmed and case-insensitively; other library names count as
    /// non-standard drives.
    /// </summary>
    private static bool IsNormalOneDrive(string label) => string.Equals(label.Trim(), "OneDrive (personal)", StringComparison.OrdinalIgnoreCase) || string.Equals(label.Trim(), "OneDrive (business)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Best effort: returns an empty string when the old record, its protected password or its
    /// config file is missing, when config dump fails, or on the listed exception types. It uses
    /// the private EnvironmentFor, so a disabled old connection can still be read. The drive id
    /// comes from the backup section's drive_id string.
    /// </summary>
    private async Task<string> ReadPreviousOneDriveId(string id, CancellationToken token)
    {
        var connection = store.Read().CloudConnections.SingleOrDefault(c => c.Id == id);
        if (connection is null || connection.ProtectedConfigPassword.Length == 0 || !File.Exists(ConfigPath(id))) return "";
        try
        {
            var dump = await ChildProcess.RunAsync(Executable, ["config", "dump"], EnvironmentFor(connection), token, outputCapacity: 1024 * 1024);
            if (dump.ExitCode != 0) return "";
            using var document = JsonDocument.Parse(dump.Output);
            return document.RootElement is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("backup", out var backup) && backup.ValueKind == JsonValueKind.Object && backup.TryGetProperty("drive_id", out var drive) && drive.ValueKind == JsonValueKind.String ? drive.GetString() ?? "" : "";
        }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException or UnauthorizedAccessException or FormatException or System.ComponentModel.Win32Exception) { return ""; }
    }

    /// <summary>
    /// Exit 0 means the folder exists and is refused. Exit codes 3 and 4 are rclone's
    /// directory-not-found and file-not-found codes, meaning the folder is free. Any other code is
    /// treated as unknown and also refused.
    /// </summary>
    public async Task EnsureNewFolderAsync(string connectionId, string folder, CancellationToken token)
    {
        var result = await ChildProcess.RunAsync(Executable, ["lsjson", "backup:" + ValidateFolder(folder), "--stat", "--ask-password=false"], EnvironmentFor(connectionId), token);
        if (result.ExitCode == 0) throw new IOException("That cloud folder already exists. Choose a new folder for this backup job.");
        if (result.ExitCode is not 3 and not 4) throw new IOException("Could not confirm the cloud destination is available. Check the connection and permissions; no repository was created.");
    }
    /// <summary>
    /// Fingerprints the account root, which must be a directory whose string ID has 10 to 1024
    /// characters and at least four distinct characters, or null is returned. The result is the
    /// 64-character uppercase hex SHA-256 of provider, a NUL separator and the ID, so equal IDs
    /// from different providers never collide.
    /// </summary>
    internal async Task<string?> RestoreRootIdentityAsync(CloudConnection connection, CancellationToken token)
    {
        var result = await RestoreStatAsync(connection.Id, "", token);
        if (result.ExitCode != 0) return null;
        using var document = JsonDocument.Parse(result.Output);
        var root = document.RootElement;
        if (!root.TryGetProperty("IsDir", out var dir) || dir.ValueKind != JsonValueKind.True || !root.TryGetProperty("ID", out var id) || id.ValueKind != JsonValueKind.String) return null;
        string value = id.GetString()!;
        if (string.IsNullOrWhiteSpace(value) || value.Length is < 10 or > 1024 || value.Distinct().Count() < 4) return null;
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(connection.Provider + "\0" + value)));
    }
    /// <summary>
    /// True only when the folder is not found, the account root matches the fingerprint stored on
    /// the job, and a second lookup still finds nothing. A job without a stored fingerprint returns
    /// false immediately, and any exit code other than 3 or 4 counts as not absent.
    /// </summary>
    internal async Task<bool> RestoreFolderAbsentAsync(CloudConnection connection, BackupJob job, CancellationToken token)
    {
        if (job.RestoreAccountRoot.Length == 0) return false;
        string folder = ValidateFolder(job.CloudFolder);
        int firstState = (await RestoreStatAsync(connection.Id, folder, token)).ExitCode;
        if (firstState is not 3 and not 4) return false;
        if (await RestoreRootIdentityAsync(connection, token) != job.RestoreAccountRoot) return false;
        int secondState = (await RestoreStatAsync(connection.Id, folder, token)).ExitCode;
        return secondState is 3 or 4;
    }
    /// <summary>
    /// The path is appended unchecked; callers pass either an empty string for the remote root or
    /// an already validated folder.
    /// </summary>
    private Task<ProcessResult> RestoreStatAsync(string id, string path, CancellationToken token) => ChildProcess.RunAsync(Executable, ["lsjson", "backup:" + path, "--stat", "--ask-password=false"], EnvironmentFor(id), token, outputCapacity: 131_072);
    /// <summary>
    /// Gives every deletion-path command the same RunAsync settings; the last flag is true exactly
    /// when a line callback is supplied.
    /// </summary>
    private async Task<ProcessResult> DeletionCommand(string id, IReadOnlyList<string> args, CancellationToken token, Action<string>? line = null) => await ChildProcess.RunAsync(Executable, args, EnvironmentFor(id), token, line, null, 16 * 1024 * 1024, null, 4 * 1024 * 1024, false, null, true, line is not null);
    /// <summary>
    /// Unlike EnsureNewFolderAsync, an unknown state throws instead of returning false, so callers
    /// can tell absent from unverifiable.
    /// </summary>
    internal async Task<bool> DeletionFolderExistsAsync(string id, string folder, CancellationToken token)
    {
        var result = await DeletionCommand(id, ["lsjson", "backup:" + ValidateFolder(folder), "--stat", "--ask-password=false"], token);
        if (result.ExitCode == 0) return true;
        if (result.ExitCode is 3 or 4) return false;
        throw new IOException("The cloud backup folder could not be verified. Check the connection and account.");
    }
    internal async Task AuditDeletionFolderAsync(string id, string folder, CancellationToken token)
    {
        // Lists every path recursively, with directories ending in '/', and hands each non-empty
        // line to RepositoryDeletionLayout.Validate as it arrives along with whether it is a
        // directory.
        var audit = await DeletionCommand(id, ["lsf", "backup:" + ValidateFolder(folder), "--recursive", "--format", "p", "--ask-password=false"], token, line => { if (line.Length > 0) RepositoryDeletionLayout.Validate(line, line.EndsWith('/')); });
        if (audit.ExitCode != 0) throw new IOException("The cloud backup contents could not be verified. No deletion was authorized.");
    }
    internal async Task MoveDeletionFolderAsync(string id, string source, string target, CancellationToken token, bool resume = false)
    {
        // A fresh staging attempt refuses an existing target so it never merges into it; resume
        // skips that check and repeats the move.
        if (!resume && await DeletionFolderExistsAsync(id, target, token)) throw new IOException("The deletion staging folder already exists. Retry Delete.");
        var move = await DeletionCommand(id, ["moveto", "backup:" + ValidateFolder(source), "backup:" + ValidateFolder(target), "--ask-password=false"], token);
        if (move.ExitCode != 0) throw new IOException("The cloud backup could not be staged for deletion. The paused job was retained.");
    }
    internal async Task DeleteOwnedRepositoryAsync(string id, string folder, CancellationToken token)
    {
        folder = ValidateFolder(folder);
        // Only a folder whose last segment starts with .ddbackup-delete- can be purged, and only
        // after its contents pass the audit. For example, 'Backups/.ddbackup-delete-1' passes the
        // name check while 'Backups/Laptop' throws.
        if (!folder.Split('/').Last().StartsWith(".ddbackup-delete-", StringComparison.Ordinal)) throw new IOException("Invalid cloud deletion scope.");
        await AuditDeletionFolderAsync(id, folder, token);
        var purge = await DeletionCommand(id, ["purge", "backup:" + folder, "--ask-password=false"], token);
        if (purge.ExitCode != 0) throw new IOException("Cloud backup deletion did not finish. The paused job was retained for retry.");
    }
    /// <summary>
    /// Reads the .dd-backup-setup marker in the job folder. A marker equal to ownership, after line
    /// endings are normalised and trailing newlines dropped, means the folder is already reserved,
    /// so only the seed is copied. A different readable marker stops without changes. An unreadable
    /// marker leads to reserving the folder first, and only if it is new. --immutable refuses to
    /// overwrite differing files, so a retried publish can resume.
    /// </summary>
    internal async Task PublishSetupSeedAsync(BackupJob job, string seed, string markerFile, string ownership, string originalConnection, CancellationToken token)
    {
        string folder = ValidateFolder(job.CloudFolder), remote = "backup:" + folder;
        var environment = EnvironmentFor(job.CloudConnectionId);
        var marker = await ChildProcess.RunAsync(Executable, ["cat", remote + "/.dd-backup-setup", "--ask-password=false"], environment, token, outputCapacity: 4096);
        var observed = marker.Output.Replace("\r\n", "\n").TrimEnd('\r', '\n');
        if (marker.ExitCode != 0 || observed != ownership)
        {
            if (marker.ExitCode == 0) throw new IOException("Repository setup ownership could not be verified. No destination was changed.");
            // After a reconnect to a different connection, an unreadable marker cannot prove the
            // earlier reservation, so nothing new is created.
            if (originalConnection.Length > 0 && originalConnection != job.CloudConnectionId) throw new IOException("The queued repository destination could not be confirmed after reconnecting. No new repository was created.");
            await EnsureNewFolderAsync(job.CloudConnectionId, folder, token);
            var reservation = await ChildProcess.RunAsync(Executable, ["copyto", markerFile, remote + "/.dd-backup-setup", "--immutable", "--checksum", "--ask-password=false"], environment, token);
            if (reservation.ExitCode != 0) throw new IOException("The queued cloud destination could not be reserved. Check the connection and retry.");
        }
        // Copies the seed directory's contents into the folder; --checksum compares files by hash
        // when deciding what is already there.
        var publish = await ChildProcess.RunAsync(Executable, ["copy", seed, remote, "--immutable", "--checksum", "--ask-password=false"], environment, token);
        if (publish.ExitCode != 0) throw new IOException("The queued encrypted repository could not be published. Check the cloud connection and retry.");
    }
}
