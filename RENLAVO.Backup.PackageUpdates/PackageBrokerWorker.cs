/*
 * Runs the elevated side of a package-update transaction. It authenticates a request file in a
 * per-transaction job directory and checks the installed package against the WinGet catalogue.
 * Prepare stages one exact installer, or a native updater plan, in prepared.json; Install launches
 * it once with reviewed silent arguments; Verify reports the outcome against fresh inventory. The
 * JSON evidence this code writes (prepared.json, result.json, installer.json, the native exit
 * receipt and failure records) goes through Save and Read, which apply the protected-file checks
 * and the message size bound. Install accepts only a plan from the same transaction that is at
 * most 15 minutes old. It writes a Running result before starting any process, so a repeated call
 * returns that receipt instead of launching a second time.
 */
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.PackageMaintenance;
using Microsoft.Management.Deployment;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Windows.System;


namespace RENLAVO.Backup.PackageUpdates;

/// <summary>
/// Holds no state of its own: each entry point (Prepare, Install, Verify) starts again from the
/// request file's path and finds the job directory as that file's parent.
/// </summary>
internal static class PackageBrokerWorker
{
    /// <summary>
    /// Written by InstallNative after the native updater exits. VerifyNative requires it before it
    /// will report anything other than Running or an earlier terminal state.
    /// </summary>
    private const string NativeExitFile = "native-updater-exit.json";
    /// <summary>
    /// Authenticates and normalises a request. The order is: the job file itself, then the backend
    /// install location and files, then administrator membership, then the size bound, then
    /// parsing. Identity checks come last. The returned copy carries the canonical package id, and
    /// later string comparisons depend on that.
    /// </summary>
    internal static DeviceBrokerRequest ReadRequest(string path)
    {
        ProtectedMaintenanceFiles.DemandJobFile(path);
        // Both paths are made absolute before the case-insensitive compare, so a relative or
        // differently cased spelling of the machine program directory still matches.
        if (!Path.GetFullPath(PackageBackend.DirectoryPath).Equals(Path.GetFullPath(DeviceBrokerProtocol.ProgramDirectory), StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Protected package operations must use the machine installation.");
        }
        // The directory check is followed by a check on each backend file, so a swapped file
        // inside a protected folder is also refused.
        ProtectedMaintenanceFiles.DemandProtected(PackageBackend.DirectoryPath, true);
        foreach (var file in PackageBackend.Files)
        {
            ProtectedMaintenanceFiles.DemandProtected(Path.Combine(PackageBackend.DirectoryPath, file), false);
        }
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException("Protected package operations require the administrator maintenance broker.");
        }
        // Size is checked on disk before any bytes are read, so an oversized file is never loaded
        // into memory.
        if (new FileInfo(path).Length > DeviceBrokerProtocol.MaximumMessageBytes)
        {
            throw new IOException("The protected request is too large.");
        }
        DeviceBrokerRequest request = JsonSerializer.Deserialize<DeviceBrokerRequest>(File.ReadAllBytes(path), DeviceBrokerProtocol.Json)
            ?? throw new IOException("Missing protected request.");
        DeviceBrokerProtocol.Validate(request);
        // Ties the request to its location: the job directory's own name must equal TransactionId
        // exactly (ordinal), so a request copied into another transaction's directory is refused.
        if (request.Kind != DeviceBrokerKind.Package ||
            !Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))!).Equals(request.TransactionId, StringComparison.Ordinal))
        {
            throw new IOException("Protected package request identity mismatch.");
        }
        // The candidate id must be the lowercase hex SHA-256 of "Applications", the upper-cased
        // package id and the target version, joined by newlines. For example, id "ab.tool" with
        // version 2.1 hashes the UTF-8 text "Applications\nAB.TOOL\n2.1". A different case of the
        // id still yields the same candidate, but any change to the version does not.
        string expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "Applications\n" +
            request.PackageId.ToUpperInvariant() + "\n" + request.TargetVersion))).ToLowerInvariant();
        // The comparison is ordinal, and the expected value is lower-cased, so a candidate id in
        // upper-case hex is rejected.
        if (request.CandidateId != expected)
        {
            throw new IOException("The package candidate identity is not canonical.");
        }
        // A package with no reviewed recipe is refused here, before any catalogue or download work
        // starts.
        string packageId = PackageUpdateRecipes.CanonicalId(request.PackageId)
            ?? throw new IOException("No reviewed package installer contract exists for this product.");
        return request with { PackageId = packageId };
    }
    /// <summary>
    /// Loads protected JSON evidence. It uses the same protection and size rules as requests, so
    /// Save must keep documents under MaximumMessageBytes or they cannot be read back. A file whose
    /// content is JSON null is reported as missing.
    /// </summary>
    private static T Read<T>(string path)
    {
        ProtectedMaintenanceFiles.DemandProtected(path, false);
        if (new FileInfo(path).Length > DeviceBrokerProtocol.MaximumMessageBytes)
        {
            throw new IOException("Protected package evidence is too large.");
        }
        return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), DeviceBrokerProtocol.Json)
            ?? throw new IOException("Protected package evidence is missing.");
    }
    /// <summary>
    /// Writes evidence so that the target path is replaced only by a complete, flushed document.
    /// The content goes to a ".new" sibling first, which is then moved over the target. A leftover
    /// ".new" file from an interrupted write is checked and then overwritten.
    /// </summary>
    private static void Save<T>(string path, T value)
    {
        // Refuses the write if any ancestor of the path is a reparse point. The directory and any
        // existing files must already pass the protection check before they are touched.
        DeviceBrokerProtocol.NoReparseAncestors(path);
        ProtectedMaintenanceFiles.DemandProtected(Path.GetDirectoryName(path)!, true);
        if (File.Exists(path))
        {
            ProtectedMaintenanceFiles.DemandProtected(path, false);
        }
        string temporary = path + ".new";
        if (File.Exists(temporary))
        {
            ProtectedMaintenanceFiles.DemandProtected(temporary, false);
        }
        // FileShare.None keeps other handles off the temporary file during the write. WriteThrough
        // together with Flush(true) pushes the bytes to disk before the move.
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, value, DeviceBrokerProtocol.Json);
            stream.Flush(true);
        }
        FileInfo output = new(temporary);
        // The owner becomes the built-in Administrators group, and the protection check is
        // repeated on the temporary file before it may replace the real one.
        FileSecurity security = output.GetAccessControl();
        security.SetOwner(new SecurityIdentifier(
            WellKnownSidType.BuiltinAdministratorsSid,
            null));
        output.SetAccessControl(security);
        ProtectedMaintenanceFiles.DemandProtected(temporary, false);
        // Overwrites the target. The final check confirms the replaced file still meets the
        // protection rules.
        File.Move(temporary, path, true);
        ProtectedMaintenanceFiles.DemandProtected(path, false);
    }
    /// <summary>
    /// A bounded, serialisable failure record. It keeps type names, HRESULTs, the stage and the
    /// catalogue status, but no exception message text.
    /// </summary>
    internal sealed record OperationFailure(
        string Format,
        string Operation,
        string Stage,
        string ExceptionType,
        string HResult,
        string ResultStatus,
        DateTimeOffset ObservedUtc,
        IReadOnlyList<string> Causes);
    /// <summary>
    /// Builds the record from the exception chain. At most 4 exceptions are walked, starting with
    /// the outer one. Each entry is its full type name, cut to 256 characters, followed by its
    /// HRESULT as 0x plus eight upper-case hex digits. For example, HResult -2147024894 is written
    /// as 0x80070002.
    /// </summary>
    internal static OperationFailure Failure(string operation, string stage, Exception error)
    {
        // Bound cuts a value to its first maximum characters and leaves shorter strings unchanged.
        static string Bound(string value, int maximum) => value.Length <= maximum ? value : value[..maximum];
        List<string> causes = [];
        for (Exception? current = error; current is not null && causes.Count < 4;
            current = current.InnerException)
        {
            causes.Add(Bound(current.GetType().FullName ?? current.GetType().Name, 256) +
                $" 0x{current.HResult:X8}");
        }
        return new OperationFailure(
            "dd-backup-protected-package-failure-1",
            Bound(operation, 32),
            Bound(stage, 96),
            Bound(error.GetType().FullName ?? error.GetType().Name, 256),
            $"0x{error.HResult:X8}",
            error is PackageCatalogueException pkg ? pkg.ResultStatus : "",
            DateTimeOffset.UtcNow,
            causes);
    }
    /// <summary>
    /// Writes package-operation-internal.json in the job directory. Any error while recording is
    /// swallowed (except out-of-memory and stack overflow), so the caller's Blocked or Failed
    /// response is still returned.
    /// </summary>
    private static void RecordFailure(string directory, string operation, string stage, Exception error)
    {
        try { Save(Path.Combine(directory, "package-operation-internal.json"), Failure(operation, stage, error)); }
        catch (Exception recordingError) when (recordingError is not (OutOfMemoryException or StackOverflowException)) { }
    }
    /// <summary>
    /// Copies the transaction and candidate identity from the request into every response, so
    /// DeviceBrokerProtocol.Validate can match it later. The reason defaults to empty.
    /// </summary>
    private static DeviceBrokerResponse Response(DeviceBrokerRequest r,
        string state, string reason = "") => new()
        { TransactionId = r.TransactionId, CandidateId = r.CandidateId, State = state, BlockedReason = reason };
    /// <summary>
    /// Walks the downloaded payload depth-first and returns every file path in enumeration order.
    /// An empty root gives an empty array.
    /// </summary>
    internal static string[] PayloadFiles(string root)
    {
        // A downloaded package has only the reviewed installer and its hash manifest. Refuse
        // oversized trees and unexpected reparse targets instead of broadening
        // execution or hashing work merely because an archive unpacks successfully.
        List<string> files = [];
        Stack<string> pending = new();
        pending.Push(root);
        int directories = 0;
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            // Directories are counted as they are popped, and the root counts as the first one, so
            // a ninth directory visited throws.
            if (++directories > 8) { throw new IOException("Downloaded payload exceeded its bounded directory count."); }
            ProtectedMaintenanceFiles.DemandProtected(current, true);
            foreach (string entry in Directory.EnumerateFileSystemEntries(current))
            {
                // Every entry is checked for reparse-point ancestors before it is classified as a
                // directory or a file, so a link cannot pull in a tree outside the payload.
                DeviceBrokerProtocol.NoReparseAncestors(entry);
                if (Directory.Exists(entry))
                {
                    // This bounds the stack of directories waiting to be visited, separately from
                    // the visited count above.
                    if (pending.Count >= 8) { throw new IOException("Downloaded payload exceeded its bounded directory count."); }
                    pending.Push(entry);
                }
                else
                {
                    // A seventeenth file throws. Prepare then requires exactly two files, so this
                    // bound only limits the enumeration work.
                    if (files.Count >= 16) { throw new IOException("Downloaded payload exceeded its bounded file count."); }
                    files.Add(entry);
                }
            }
        }
        return [.. files];
    }
    /// <summary>
    /// A wrapper that calls PreflightCore without a stage callback.
    /// </summary>
    private static Task<(PackageCatalogSession Session, CatalogPackage Package, PackageVersionInfo Version,
        PackageVersionId Key, PackageInstallerInfo Installer, string Scope,
        ReviewedPackageRecipe Recipe)> Preflight(
        DeviceBrokerRequest request, CancellationToken token)
        => PreflightCore(request, token);
    /// <summary>
    /// Re-derives everything a prepare or a commit needs from a fresh catalogue session and throws
    /// IOException at the first condition that fails. The optional stage callback names each step
    /// before it runs, so a caller's catch can record where it stopped. The Version slot of the
    /// returned tuple is the target version, and the Scope slot is the raw installed-scope metadata
    /// string.
    /// </summary>
    private static async Task<(PackageCatalogSession Session, CatalogPackage Package, PackageVersionInfo Version,
        PackageVersionId Key, PackageInstallerInfo Installer, string Scope,
        ReviewedPackageRecipe Recipe)> PreflightCore(
        DeviceBrokerRequest request, CancellationToken token, Action<string>? stage = null)
    {
        stage?.Invoke("catalogue-connect");
        PackageCatalogSession session = await PackageCatalogSession.OpenAsync(token);
        stage?.Invoke("exact-installed-package");
        CatalogPackage package = await session.FindAsync(request.PackageId, token)
            ?? throw new IOException("The installed package is no longer correlated with the official catalogue.");
        stage?.Invoke("target-version");
        // The catalogue's default install version must equal the requested target exactly, and the
        // installed version must compare strictly Lesser. Example: installed 1.2, requested 1.3,
        // default 1.3 passes. Installed 1.3 or 1.4 throws, and so does a default of 1.4 for a
        // request of 1.3.
        PackageVersionInfo? target = package.DefaultInstallVersion;
        PackageVersionInfo? installed = package.InstalledVersion;
        if (!package.IsUpdateAvailable || target is null || target.Version != request.TargetVersion ||
            installed is null || installed.CompareToVersion(request.TargetVersion) != CompareResult.Lesser)
        {
            throw new IOException("The exact target is no longer an unpinned applicable upgrade. No downgrade, pin override or unknown-version upgrade is allowed.");
        }
        // FindAsync may match loosely. This check ensures the catalogue entry returned is the
        // requested id, ignoring case only.
        if (!package.Id.Equals(request.PackageId, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("The package identity changed.");
        }
        // Pins the install options to the exact catalogue version and channel of the target.
        // Without this key, the applicability test and installer selection could resolve against
        // another version.
        PackageVersionId key = PackageCatalogSession.VersionKey(package, target.Version, target.Channel)
            ?? throw new IOException("The exact catalogue version key is unavailable.");
        stage?.Invoke("installed-scope");
        string installedMetadata = PackageCatalogSession.Metadata(
            installed,
            PackageVersionMetadataField.InstalledScope);
        // A scope of Any means the installed scope could not be read. It is refused because
        // scope-based install options would then be a guess.
        if (PackageCatalogSession.Scope(installedMetadata) == PackageInstallScope.Any)
        {
            throw new IOException("The installed scope is unknown. An unattended update cannot change installation scope.");
        }
        // Options are derived from the installed scope metadata, so the selected installer has to
        // serve the scope already on the machine.
        InstallOptions options = PackageCatalogSession.InstallOptionsFor(target.Version, installedMetadata);
        options.PackageVersionId = key;
        if (!target.HasApplicableInstaller(options))
        {
            throw new IOException("The exact target has no applicable installer for its recorded scope.");
        }
        stage?.Invoke("installer-contract");
        PackageInstallerInfo installer = target.GetApplicableInstaller(options);
        (bool InstallerValid, string InstallerReason) =
            PackageCatalogSession.Recipe(package.Id, installedMetadata, installer, installed, target.Version);
        if (!InstallerValid) { throw new IOException(InstallerReason); }
        // Recipe lookup uses the installer type's enum name and the scope, so the same id can
        // resolve differently for user and machine installs. A null result means there is no
        // reviewed recipe.
        ReviewedPackageRecipe recipe = PackageUpdateRecipes.Resolve(
            package.Id,
            installer.InstallerType.ToString(),
            installedMetadata) ?? throw new IOException("The protected installer recipe is unsupported.");
        stage?.Invoke("limited-user-token");
        // User-scope installs later run under a limited user token, so the launcher's readiness is
        // demanded here rather than discovered at commit time.
        if (PackageUpdateRecipes.IsUser(installedMetadata))
        {
            PackageInstallerLauncher.DemandUserLaunchReady();
        }
        stage?.Invoke("package-agreements");
        // Any agreement at all blocks preparation. The download below also sets
        // AcceptPackageAgreements to false.
        if (target.GetCatalogPackageMetadata().Agreements.Count > 0)
        {
            throw new IOException("The package requires agreement review before an unattended update can be prepared.");
        }
        stage?.Invoke("running-application");
        // The running-process check uses the recipe and the installed location from metadata. A
        // running instance blocks the update; nothing is closed.
        if (PackageProcessGuard.IsRunning(
            recipe,
            PackageCatalogSession.Metadata(installed, PackageVersionMetadataField.InstalledLocation)))
        {
            throw new IOException("Close this application before updating. DD Backup never closes applications.");
        }
        return (session, package, target, key, installer, installedMetadata, recipe);
    }
    /// <summary>
    /// Runs the prepare step. Request authentication happens outside the try, so an unauthenticated
    /// request throws to the caller instead of becoming a Blocked response. After that, every
    /// failure except cancellation and fatal errors becomes Blocked, with the stage recorded.
    /// </summary>
    internal static async Task<DeviceBrokerResponse> Prepare(string path, CancellationToken token)
    {
        DeviceBrokerRequest request = ReadRequest(path);
        string directory = Path.GetDirectoryName(path)!;
        string stage = "preflight";
        try
        {
            // The PowerShell servicing path is chosen only when a local installation is found and
            // the target is on its same branch. Otherwise the generic catalogue path below handles
            // the package.
            if (request.PackageId == "Microsoft.PowerShell")
            {
                PowerShellInstallation? installedPowerShell = PowerShellServicing.Installed();
                if (installedPowerShell is not null &&
                    PowerShellServicing.SameBranch(installedPowerShell.Version, request.TargetVersion))
                {
                    return await PreparePowerShell(request, directory, token);
                }
            }
            (PackageCatalogSession session, CatalogPackage package, _, PackageVersionId key,
                PackageInstallerInfo installer, string scope, ReviewedPackageRecipe recipe) =
                await PreflightCore(request, token, value => stage = value);
            // Native-updater recipes download nothing here; PrepareNative builds a plan for the
            // product's own servicing tool instead.
            if (recipe.NativeUpdater)
            {
                return await PrepareNative(request, directory, recipe,
                    package.InstalledVersion!.Version, scope, token);
            }
            stage = "create-protected-payload";
            string payload = Path.Combine(directory, "payload");
            ProtectedMaintenanceFiles.CreateJobDirectory(payload);
            // A non-empty payload directory means an earlier prepare in this transaction. Mixing
            // files from two downloads would break the exact-layout check below, so it is refused.
            if (Directory.EnumerateFileSystemEntries(payload).Any())
            {
                throw new IOException("A previous payload exists for this preparation. Use a new transaction.");
            }
            // The download is pinned to the preflight's version key, installer type, architecture
            // and scope. Hash mismatches and agreements are not accepted, and dependencies and the
            // store licence are skipped, so nothing outside the one installer is fetched.
            var download = PackageBackend.Create<DownloadOptions>();
            download.DownloadDirectory = payload;
            download.PackageVersionId = key;
            download.InstallerType = installer.InstallerType;
            download.Architecture = installer.Architecture;
            download.Scope = PackageCatalogSession.Scope(scope);
            download.AllowHashMismatch = false;
            download.AcceptPackageAgreements = false;
            download.SkipDependencies = true;
            download.SkipMicrosoftStoreLicense = true;
            stage = "download-exact-installer";
            DownloadResult result = await session.Manager.DownloadPackageAsync(package, download).AsTask(token);
            // Cancellation during the await is re-checked, so a cancelled token is not followed by
            // layout inspection of a partial download.
            token.ThrowIfCancellationRequested();
            if (result.Status != DownloadResultStatus.Ok)
            {
                // Throwing the catalogue exception type puts the download status into the failure
                // record's ResultStatus.
                throw new PackageCatalogueException("exact installer download and hash verification", result.Status.ToString(), result.ExtendedErrorCode);
            }
            stage = "inspect-downloaded-layout";
            string[] files = PayloadFiles(payload);
            string extension = recipe.Extension;
            string[] installers = [.. files.Where(f => Path.GetExtension(f).Equals(extension, StringComparison.OrdinalIgnoreCase))];
            string[] manifests = [.. files.Where(f => Path.GetExtension(f) is ".yaml" or ".yml")];
            // The layout must be exactly two files, both directly in payload: one installer with
            // the recipe's extension (compared ignoring case) and one .yaml or .yml manifest. A
            // nested file, a third file or a second installer all fail here.
            if (installers.Length != 1 || manifests.Length != 1 || files.Length != 2 || files.Any(f => Path.GetDirectoryName(f) != payload))
            {
                throw new IOException("The downloaded installer layout did not match the reviewed contract.");
            }
            stage = "read-protected-manifest-hash";
            // The expected hash comes from the downloaded manifest, which is checked against this
            // request's id, version, installer type, scope and architecture.
            string expectedHash = await PackagePayloadImport.ReadExpectedHashAsync(
                manifests[0], request.PackageId, request.TargetVersion, installer.InstallerType.ToString(), scope,
                installer.Architecture.ToString(), token);
            stage = "import-exact-protected-installer";
            ImportedPackagePayload imported = await PackagePayloadImport.ImportAsync(payload, installers[0],
                expectedHash, token);
            stage = "verify-publisher-and-hash";
            string externalInstaller = imported.Path;
            using FileStream stream = new(externalInstaller, FileMode.Open, FileAccess.Read, FileShare.Read);
            string publisher = PackageInstallerTrust.Verify(externalInstaller, request.PackageId);
            string sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant();
            // The imported copy must still hash to the manifest value; this guards against changes
            // during the import step.
            if (sha256 != expectedHash) { throw new IOException("The protected imported installer hash changed."); }
            stage = "save-protected-plan";
            PreparedPackage plan = new()
            {
                CandidateId = request.CandidateId,
                TransactionId = request.TransactionId,
                PackageId = request.PackageId,
                TargetVersion = request.TargetVersion,
                InstalledVersion = package.InstalledVersion!.Version,
                FileName = Path.GetRelativePath(directory, externalInstaller),
                Sha256 = sha256,
                Publisher = publisher,
                InstallerType = installer.InstallerType.ToString(),
                InstalledScope = scope,
                InstallerArchitecture = installer.Architecture.ToString()
            };
            // prepared.json is written last, so an earlier failure leaves no plan for Install to
            // read.
            Save(Path.Combine(directory, "prepared.json"), plan);
            return Response(request, "Ready") with
            {
                SignatureVerified = true,
                ApplicabilityVerified = true,
                Silent = true,
                NoForcedRestart = true,
                NoApplicationTermination = true,
                NoElevationPrompt = true,
                DurableHandoff = true,
                InstalledVersion = plan.InstalledVersion,
                Evidence = "Exact official catalogue target, unchanged installed scope, WinGet pins, version ordering, downloaded hash and trusted expected publisher verified. Reviewed installer arguments suppress restart and application closure. User Inno installation retains a limited token. Dependencies are not installed."
            };
        }
        catch (Exception error) when (error is not OperationCanceledException and not (OutOfMemoryException or StackOverflowException))
        {
            RecordFailure(directory, "prepare", stage, error);
            return Response(request, "Blocked", SafeReason(error)) with { ErrorCode = error.HResult };
        }
    }
    /// <summary>
    /// Compares the plan with values freshly observed at commit. Version, type and architecture
    /// must match exactly (ordinal); scope ignores case; and an empty stored architecture always
    /// fails, even when the observed one is also empty.
    /// </summary>
    internal static void ValidatePreparedInstaller(
        PreparedPackage plan,
        string installedVersion,
        string scope,
        string type,
        string architecture)
    {
        // Inventory may be limited to the prepare-time scope. Any presence, detection or
        // version-correlation uncertainty invalidates the installer instead of vetoing a
        // committed transaction whose 15-minute lease may have already expired.
        if (plan.InstalledVersion != installedVersion ||
            !scope.Equals(plan.InstalledScope, StringComparison.OrdinalIgnoreCase) ||
            plan.InstallerType != type ||
            plan.InstallerArchitecture.Length == 0 ||
            plan.InstallerArchitecture != architecture)
        {
            throw new IOException("The installed version, scope, installer type or architecture changed or could not be confirmed. A fresh preparation is required.");
        }
    }
    /// <summary>
    /// Runs the commit step. It launches at most one installer per transaction: a Running receipt
    /// is saved before launch, and an existing result.json short-circuits the call. The final
    /// result is saved and then passed through Verify.
    /// </summary>
    internal static async Task<DeviceBrokerResponse> Install(string path)
    {
        DeviceBrokerRequest request = ReadRequest(path);
        string directory = Path.GetDirectoryName(path)!;
        // Commit must be replay-safe. Reusing the authenticated terminal result avoids a
        // second installer launch.
        string resultPath = Path.Combine(directory, "result.json");
        // The stored receipt is returned as is, without running Verify again.
        if (File.Exists(resultPath)) { return Read<DeviceBrokerResponse>(resultPath); }
        bool installerStarted = false;
        string stage = "read-protected-plan";
        DeviceBrokerResponse response;
        try
        {
            PreparedPackage plan = Read<PreparedPackage>(Path.Combine(directory, "prepared.json"));
            // Besides identity, the plan must be no more than 30 seconds in the future (clock
            // skew) and at most 15 minutes old. A plan prepared 14 minutes earlier passes; one
            // prepared 16 minutes earlier is refused and needs a fresh prepare.
            if (plan.Format != "dd-backup-protected-package-2" ||
                plan.CandidateId != request.CandidateId || plan.TransactionId != request.TransactionId ||
                plan.PackageId != request.PackageId || plan.TargetVersion != request.TargetVersion ||
                plan.PreparedUtc > DateTimeOffset.UtcNow.AddSeconds(30) ||
                DateTimeOffset.UtcNow - plan.PreparedUtc > TimeSpan.FromMinutes(15))
            {
                throw new IOException("The protected package plan expired or its identity changed.");
            }
            using CancellationTokenSource deadline = new(TimeSpan.FromMinutes(2));
            // PowerShell plans skip the catalogue preflight. They fetch a fresh offer and compare
            // it with the fixed values PreparePowerShell stored (System, Wix, X64) and with the
            // offer's hash.
            if (plan.PowerShellServicing)
            {
                if (request.PackageId != "Microsoft.PowerShell")
                {
                    throw new IOException("Unexpected PowerShell servicing plan identity.");
                }
                PowerShellServicingOffer offer = await PowerShellOffer(request, deadline.Token);
                ValidatePreparedInstaller(plan, offer.Installed.Version, "System", "Wix", "X64");
                if (plan.Sha256 != offer.Sha256) { throw new IOException("The PowerShell servicing identity changed after preparation."); }
            }
            else
            {
                (_, CatalogPackage package, _, _, PackageInstallerInfo installerInfo, string scope, ReviewedPackageRecipe recipe) =
                    await PreflightCore(request, deadline.Token, value => stage = value);
                ValidatePreparedInstaller(plan, package.InstalledVersion!.Version, scope,
                    installerInfo.InstallerType.ToString(), installerInfo.Architecture.ToString());
                if (recipe.NativeUpdater)
                {
                    return await InstallNative(request, directory, plan);
                }
            }
            // A generic plan must not carry native updater sections; ValidateNativePlan enforces
            // the reverse for native plans.
            if (plan.VisualStudio is not null || plan.GitHubDesktop is not null)
            {
                throw new IOException("Unexpected native updater data on a generic installer plan.");
            }
            stage = "revalidate-protected-payload";
            string installer = Path.GetFullPath(Path.Combine(directory, plan.FileName));
            // The trailing separator makes the prefix test require a real child of payload, not a
            // sibling such as "payload2". Any colon in the stored name is refused outright.
            string payloadRoot = Path.GetFullPath(Path.Combine(directory, "payload")) + Path.DirectorySeparatorChar;
            if (!installer.StartsWith(payloadRoot, StringComparison.OrdinalIgnoreCase) || plan.FileName.Contains(':'))
            {
                throw new IOException("The protected payload path is invalid.");
            }
            ProtectedMaintenanceFiles.DemandProtected(installer, false);
            using FileStream locked = new(installer, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The installer stays locked for reading for the rest of the try block, so the bytes
            // hashed and checked for publisher here are the ones launched below.
            if (Convert.ToHexString(await SHA256.HashDataAsync(locked)).ToLowerInvariant() != plan.Sha256 ||
                PackageInstallerTrust.Verify(installer, request.PackageId) != plan.Publisher)
            {
                throw new IOException("The protected installer hash or publisher changed.");
            }
            if (plan.PowerShellServicing)
            {
                PowerShellServicing.ValidatePayload(installer, request.TargetVersion);
            }
            ProcessStartInfo startInfo = StartInfo(
                request.PackageId,
                installer,
                plan.InstallerType,
                plan.InstalledScope);
            // User-scope installers run with a limited token. They get read access to the
            // protected installer for the lifetime of this scope, which ends when the try block
            // exits.
            bool limitedTokenInstaller = PackageUpdateRecipes.IsUser(plan.InstalledScope);
            using IDisposable? userRead = limitedTokenInstaller
                ? PackageInstallerLauncher.AllowUserRead(installer)
                : null;
            // The Running receipt is saved before launch. If this process dies after starting the
            // installer, a replay returns Running instead of launching again.
            Save(resultPath, Response(request, "Running") with
            {
                Evidence = "The exact locked protected installer was committed. The operation continues independently of DD Backup."
            });
            stage = "launch-reviewed-installer";
            using PackageInstallerExecution process =
                PackageInstallerLauncher.Start(startInfo, limitedTokenInstaller);
            // Set immediately after Start, so any later failure is reported as Running (the
            // installer may still be working) rather than Failed.
            installerStarted = true;
            // Records the process id and UTC start time as evidence of which process this
            // transaction launched.
            Save(Path.Combine(directory, "installer.json"), new InstallerProcessEvidence(
                request.TransactionId,
                request.CandidateId,
                process.Id,
                new DateTimeOffset(process.StartTime.ToUniversalTime())));
            stage = "wait-reviewed-installer";
            await process.WaitForExitAsync();
            int code = process.ExitCode;
            response = Response(
                request,
                code is 1641 or 3010 ? "RestartRequired" : code == 0 ? "Succeeded" : "Failed",
                code is 0 or 1641 or 3010
                    ? ""
                    : "The installer reported failure; see the internal maintenance evidence.") with
            {
                ErrorCode = code,
                Evidence = "Reviewed silent installer finished. No restart or application closure was requested. Fresh installed-version inventory remains required."
            };
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            RecordFailure(directory, "install", stage, error);
            response = Response(
                request,
                installerStarted ? "Running" : "Failed",
                installerStarted
                    ? "The committed installer requires authenticated completion evidence. No process was terminated; installer exclusion is retained."
                    : SafeReason(error)) with
            { ErrorCode = error.HResult };
        }
        // Every non-replay path ends by saving its response, then calling Verify. Verify reloads
        // that receipt and adds fresh inventory.
        Save(resultPath, response);
        return await Verify(path, CancellationToken.None);
    }
    /// <summary>
    /// Builds the launch command from the reviewed recipe. Each value goes into ArgumentList
    /// separately, so an installer path with spaces stays one argument. The recipe's extra
    /// arguments are appended after the installer-specific ones.
    /// </summary>
    internal static ProcessStartInfo StartInfo(
        string id,
        string installer,
        string type,
        string installedScope = "System")
    {
        ReviewedPackageRecipe recipe = PackageUpdateRecipes.Resolve(id, type, installedScope)
            ?? throw new IOException("The protected installer recipe is unsupported.");
        bool user = PackageUpdateRecipes.IsUser(installedScope);
        // User installs run from the user's local application data folder; machine installs run
        // from the installer's own directory. The user folder must be non-empty, fully qualified
        // and existing.
        string workingDirectory = user
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Path.GetDirectoryName(installer)!;
        if (user &&
            (workingDirectory.Length == 0 || !Path.IsPathFullyQualified(workingDirectory) ||
                !Directory.Exists(workingDirectory)))
        {
            throw new IOException("The user installer working directory is unavailable.");
        }
        ProcessStartInfo startInfo = new()
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory
        };
        if (recipe.Installer == ReviewedPackageInstaller.WindowsMsi)
        {
            // msiexec is taken from the system folder rather than found by search path. It runs
            // silently with restart and Restart Manager suppressed and ALLUSERS=1, whatever scope
            // was passed.
            startInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            foreach (string value in new[]
            {
                "/i", installer, "/qn", "/norestart",
                "REBOOT=ReallySuppress", "MSIRESTARTMANAGERCONTROL=Disable",
                "ALLUSERS=1"
            })
            {
                startInfo.ArgumentList.Add(value);
            }
        }
        else if (recipe.Installer == ReviewedPackageInstaller.InnoSetup)
        {
            startInfo.FileName = installer;
            // Inno Setup runs silently with application closing and restarting disabled. Its
            // restart exit is mapped to 3010, so Install reads it as RestartRequired. The scope
            // switch follows the installed scope.
            foreach (string value in new[]
            {
                "/SP-", "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART",
                "/NOCLOSEAPPLICATIONS", "/NOFORCECLOSEAPPLICATIONS",
                "/NORESTARTAPPLICATIONS", "/RESTARTEXITCODE=3010",
                PackageUpdateRecipes.IsUser(installedScope) ? "/CURRENTUSER" : "/ALLUSERS"
            })
            {
                startInfo.ArgumentList.Add(value);
            }
        }
        else
        {
            // Recipes that resolve to a native updater have no generic command line; they are
            // launched through their own StartInfo builders.
            throw new IOException("The protected installer recipe is unsupported.");
        }
        foreach (string argument in recipe.ExtraArguments) { startInfo.ArgumentList.Add(argument); }
        return startInfo;
    }
    /// <summary>
    /// Builds the reported outcome. It starts from result.json, or from a synthesised Running
    /// response when no receipt exists, and checks the response against the request. Native
    /// packages go to VerifyNative. Other packages get catalogue inventory fields added without
    /// changing the receipt's State.
    /// </summary>
    internal static async Task<DeviceBrokerResponse> Verify(string path, CancellationToken token)
    {
        DeviceBrokerRequest request = ReadRequest(path);
        string result = Path.Combine(Path.GetDirectoryName(path)!, "result.json");
        DeviceBrokerResponse response = File.Exists(result)
            ? Read<DeviceBrokerResponse>(result)
            : Response(request, "Running", "No authenticated terminal worker receipt exists. Installed inventory alone cannot confirm transaction completion; installer exclusion is retained.");
        DeviceBrokerProtocol.Validate(response, request);
        if (PackageUpdateRecipes.Find(request.PackageId)?.NativeUpdater == true)
        {
            return await VerifyNative(request, Path.GetDirectoryName(path)!, response, token);
        }
        try
        {
            PackageCatalogSession session = await PackageCatalogSession.OpenAsync(token);
            CatalogPackage? package = await session.FindAsync(request.PackageId, token);
            // The proof compares the freshly found package, which may be null when it is no longer
            // found, with the requested target.
            PackageInventoryProof proof = PackageCatalogSession.Proof(new PackageInventoryTarget
            {
                CandidateId = request.CandidateId,
                PackageId = request.PackageId,
                TargetVersion = request.TargetVersion
            }, package, true);
            return response with
            {
                InventoryComplete = true,
                ProductPresent = proof.ProductPresent,
                TargetSatisfied = proof.TargetSatisfied,
                InstalledVersion = proof.InstalledVersion
            };
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            return response with
            {
                InventoryComplete = false,
                Evidence = "The protected transaction receipt exists, but fresh installed-package inventory is unavailable."
            };
        }
    }
    /// <summary>
    /// Only IOException and UnauthorizedAccessException messages reach the caller, cut to 1024
    /// characters by PackageCatalogSession.Text. Any other exception type gets a fixed generic
    /// sentence, so the IOException texts thrown in this class are the user-facing reasons.
    /// </summary>
    private static string SafeReason(Exception error)
        => error is IOException or UnauthorizedAccessException ? PackageCatalogSession.Text(error.Message, 1024) : "The protected package operation could not verify every unattended-update condition. No new installer was launched.";
    /// <summary>
    /// Builds a plan for a product's own servicing tool instead of a downloaded installer.
    /// FileName, Sha256 and Publisher are not set, because ValidateNativePlan requires all three to
    /// be empty.
    /// </summary>
    private static async Task<DeviceBrokerResponse> PrepareNative(
        DeviceBrokerRequest request,
        string directory,
        ReviewedPackageRecipe recipe,
        string installedVersion,
        string scope,
        CancellationToken token)
    {
        PreparedPackage plan = new()
        {
            CandidateId = request.CandidateId,
            TransactionId = request.TransactionId,
            PackageId = request.PackageId,
            TargetVersion = request.TargetVersion,
            InstalledVersion = installedVersion,
            // This is the native installer's own reviewed file type.
            InstallerType = "Exe",
            InstalledScope = scope,
            InstallerArchitecture = "X64"
        };
        if (recipe.Installer == ReviewedPackageInstaller.VisualStudioServicing)
        {
            plan = plan with
            {
                VisualStudio = await VisualStudioServicing.PrepareAsync(request.TargetVersion, token)
            };
            // Native inventory must agree with the installed version the catalogue reported; a
            // mismatch means the two sources disagree about the product.
            if (plan.VisualStudio!.InstalledVersion != plan.InstalledVersion)
            {
                throw new IOException("Native Visual Studio inventory differs from the official installed-package correlation.");
            }
        }
        else if (recipe.Installer == ReviewedPackageInstaller.GitHubDesktopUpdater)
        {
            // The updater preparation receives the job directory and may stage files there;
            // Install later revalidates them through ValidatePreparedAsync.
            plan = plan with
            {
                GitHubDesktop = await GitHubDesktopUpdater.PrepareAsync(
                    directory, installedVersion, request.TargetVersion, token)
            };
        }
        else { throw new IOException("No compiled native update contract exists for this package."); }
        token.ThrowIfCancellationRequested();
        // The timestamp is set after the native preparation finishes, so Install's 15-minute
        // window starts when the plan is complete.
        plan = plan with { PreparedUtc = DateTimeOffset.UtcNow };
        ValidateNativePlan(request, plan);
        // The serialised size is checked before saving because Read refuses anything over
        // MaximumMessageBytes, and a plan that could not be read back would block the commit.
        if (JsonSerializer.SerializeToUtf8Bytes(plan, DeviceBrokerProtocol.Json).Length > DeviceBrokerProtocol.MaximumMessageBytes)
        {
            throw new IOException("The native updater preparation exceeded its protected evidence bound.");
        }
        Save(Path.Combine(directory, "prepared.json"), plan);
        return Response(request, "Ready") with
        {
            SignatureVerified = true,
            ApplicabilityVerified = true,
            Silent = true,
            NoForcedRestart = true,
            NoApplicationTermination = true,
            NoElevationPrompt = true,
            DurableHandoff = true,
            InstalledVersion = installedVersion,
            Evidence = plan.VisualStudio is null
                ? "One exact stable GitHub Desktop package was staged from the official production feed and index. Size, feed hash, protected SHA-256 and signed package executables were checked. No installed updater was run. Commit uses only this local exact feed with the same owner's limited token; no application close, relaunch or restart command is supplied."
                : "The installed signed Microsoft servicing client, same complete instance/channel and selected workloads were checked without running setup. No WinGet pins are permitted. Commit may install the latest stable patch in this unchanged 16.11 channel; the catalogue offer is a minimum, not an exact-version override."
        };
    }
    /// <summary>
    /// Checks a native plan's identity, its empty payload fields and its Exe type. It resolves the
    /// recipe from the plan's own fields and requires exactly the matching native section, with
    /// versions that match the request and the plan. Anything else throws InvalidDataException.
    /// </summary>
    internal static void ValidateNativePlan(DeviceBrokerRequest request, PreparedPackage plan)
    {
        if (plan.PackageId != request.PackageId ||
            plan.CandidateId != request.CandidateId || plan.TransactionId != request.TransactionId ||
            plan.TargetVersion != request.TargetVersion || plan.FileName.Length != 0 ||
            plan.Sha256.Length != 0 || plan.Publisher.Length != 0 || plan.InstallerType != "Exe")
        {
            throw new InvalidDataException("The native updater plan identity or payload kind changed.");
        }
        // Resolution uses the stored scope, so a plan whose scope moved outside the reviewed
        // recipe ends up in the final throw.
        ReviewedPackageRecipe? recipe = PackageUpdateRecipes.Resolve(plan.PackageId, plan.InstallerType, plan.InstalledScope);
        if (recipe?.Installer == ReviewedPackageInstaller.VisualStudioServicing)
        {
            if (plan.GitHubDesktop is not null || plan.VisualStudio is null ||
                plan.VisualStudio.TargetVersion != request.TargetVersion ||
                plan.VisualStudio.InstalledVersion != plan.InstalledVersion)
            {
                throw new InvalidDataException("Visual Studio preparation identity changed.");
            }
            VisualStudioServicing.Validate(plan.VisualStudio);
            return;
        }
        if (recipe?.Installer == ReviewedPackageInstaller.GitHubDesktopUpdater)
        {
            if (plan.VisualStudio is not null || plan.GitHubDesktop is null ||
                plan.GitHubDesktop.TargetVersion != request.TargetVersion ||
                plan.GitHubDesktop.InstalledVersion != plan.InstalledVersion)
            {
                throw new InvalidDataException("GitHub Desktop preparation identity changed.");
            }
            GitHubDesktopUpdater.ValidatePlan(plan.GitHubDesktop);
            return;
        }
        throw new InvalidDataException("The native updater is outside its compiled product and installed scope.");
    }
    /// <summary>
    /// Commits a native plan. The order is: revalidate, lease the signed executable, save a Running
    /// receipt, launch, save start evidence, wait, save the exit receipt, wait out any detached
    /// activity, then save the inspected result.
    /// </summary>
    private static async Task<DeviceBrokerResponse> InstallNative(
        DeviceBrokerRequest request,
        string directory,
        PreparedPackage plan)
    {
        string resultPath = Path.Combine(directory, "result.json");
        string stage = "native-plan-revalidation";
        bool started = false;
        IDisposable? userRead = null;
        NativeUpdaterLease? executable = null;
        try
        {
            ValidateNativePlan(request, plan);
            using CancellationTokenSource deadline = new(TimeSpan.FromMinutes(2));
            ProcessStartInfo startInfo;
            if (plan.VisualStudio is not null)
            {
                await VisualStudioServicing.RevalidateAsync(plan.VisualStudio, deadline.Token);
                // The lease is tied to the setup hash recorded at prepare time. It is held until
                // the finally block for this branch.
                executable = NativeUpdaterTrust.LeaseVisualStudioSetup(
                    request.PackageId,
                    plan.VisualStudio.SetupSha256);
                startInfo = VisualStudioServicing.StartInfo(plan.VisualStudio);
            }
            else
            {
                GitHubDesktopUpdatePlan github = plan.GitHubDesktop!;
                await GitHubDesktopUpdater.ValidatePreparedAsync(directory, github, deadline.Token);
                executable = NativeUpdaterTrust.LeaseGitHubDesktopUpdater(github.UpdaterSha256);
                // This branch gets a read grant for the local feed, because the updater runs under
                // the limited user token (the launch flag below is true only here).
                userRead = NativeUpdaterTrust.AllowGitHubFeedRead(
                    GitHubDesktopUpdater.FeedDirectory(directory));
                startInfo = GitHubDesktopUpdater.StartInfo(directory, github, executable.FileName);
            }
            // The deadline covers only revalidation and leasing; the wait for the updater below
            // has no timeout.
            deadline.Token.ThrowIfCancellationRequested();
            Save(resultPath, Response(request, "Running") with
            {
                Evidence = "The reviewed native update was durably committed. Its signed servicing process may finish independently of the app. No success is inferred from installed-version visibility alone."
            });
            stage = "launch-native-updater";
            using PackageInstallerExecution process = PackageInstallerLauncher.Start(
                startInfo,
                plan.GitHubDesktop is not null);
            started = true;
            if (plan.GitHubDesktop is not null)
            {
                // For this branch the lease ends as soon as the process has started, and setting
                // it to null keeps the finally block from disposing it again.
                executable.Dispose();
                executable = null;
            }
            DateTimeOffset startedUtc = new(process.StartTime.ToUniversalTime());
            Save(Path.Combine(directory, "installer.json"), new InstallerProcessEvidence(
                request.TransactionId,
                request.CandidateId,
                process.Id,
                startedUtc));
            stage = "wait-native-updater";
            await process.WaitForExitAsync();
            NativeInstallerExit exit = new()
            {
                TransactionId = request.TransactionId,
                CandidateId = request.CandidateId,
                ProcessId = process.Id,
                StartedUtc = startedUtc,
                CompletedUtc = DateTimeOffset.UtcNow,
                ExitCode = process.ExitCode
            };
            // This receipt is what VerifyNative later requires before it accepts an exit code as
            // authenticated.
            Save(Path.Combine(directory, NativeExitFile), exit);
            NativeInstalledProof proof;
            do
            {
                // Polls every 5 seconds until no related operation is active, then inspects.
                // Inspection repeats until it also reports no active operation, so the result is
                // not taken while detached servicing continues.
                while (NativeOperationActive(plan))
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
                proof = await InspectNative(plan, CancellationToken.None);
            }
            while (proof.OperationActive);
            // After the loop, proof.OperationActive is false, so the state comes from the restart
            // flag and the exit code.
            string state = NativeResultState(
                true,
                exit.ExitCode,
                proof.OperationActive,
                proof.RestartRequired);
            DeviceBrokerResponse response = NativeResponse(request, state, exit.ExitCode, proof);
            Save(resultPath, response);
            // The feed read grant is released once the update is no longer active; in the other
            // cases it stays for the still-running child.
            if (!proof.OperationActive)
            {
                userRead?.Dispose();
                userRead = null;
            }
            return response;
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            RecordFailure(directory, "native-install", stage, error);
            // After launch, any failure, including the deadline, leaves the state Running with the
            // exclusion message. Before launch it is Failed with SafeReason.
            DeviceBrokerResponse response = Response(
                request,
                started ? "Running" : "Failed",
                started
                    ? "The committed native updater needs authenticated completion evidence. No process was terminated; installer exclusion is retained."
                    : SafeReason(error)) with { ErrorCode = error.HResult };
            Save(resultPath, response);
            return response;
        }
        finally
        {
            executable?.Dispose();
            // Retain the read grant across a potentially successful child launch; failures
            // before process start still close the temporary authorization.
            if (!started)
            {
                userRead?.Dispose();
            }
        }
    }
    /// <summary>
    /// Maps an exit to a state. With no authenticated exit, or with activity still running, the
    /// result is Running. Otherwise a restart flag or code 1641/3010 gives RestartRequired, code 0
    /// gives Succeeded, and anything else gives Failed. Example: (true, 3010, false, false) gives
    /// RestartRequired; (true, 5, false, false) gives Failed; (true, 0, true, false) gives Running.
    /// </summary>
    internal static string NativeResultState(bool authenticatedExit, int code, bool operationActive, bool restartRequired)
        => !authenticatedExit || operationActive
            ? "Running"
            : restartRequired || code is 1641 or 3010
                ? "RestartRequired"
                : code == 0 ? "Succeeded" : "Failed";
    /// <summary>
    /// Chooses the activity probe by which native section the plan carries. For the updater branch
    /// only its UpdaterActive flag counts.
    /// </summary>
    private static bool NativeOperationActive(PreparedPackage plan)
        => plan.VisualStudio is not null
            ? VisualStudioServicing.OperationActive(plan.VisualStudio)
            : GitHubDesktopUpdater
                .Processes(plan.GitHubDesktop!.TargetVersion)
                .UpdaterActive;
    /// <summary>
    /// TargetSatisfied is reported only when the state is a success, the proof is satisfied and
    /// nothing is active. A satisfied inventory alongside a failed exit code still reports false.
    /// </summary>
    private static DeviceBrokerResponse NativeResponse(DeviceBrokerRequest request, string state, int code, NativeInstalledProof proof)
        => Response(request, state, state == "Failed"
            ? "The native updater did not complete successfully. It will retry according to the maintenance policy."
            : "") with
        {
            ErrorCode = code,
            InventoryComplete = proof.InventoryComplete,
            ProductPresent = proof.ProductPresent,
            TargetSatisfied = state is "Succeeded" or "RestartRequired" && proof.TargetSatisfied && !proof.OperationActive,
            InstalledVersion = proof.InstalledVersion,
            Evidence = proof.Evidence
        };
    /// <summary>
    /// Reduces either native verification into one NativeInstalledProof. For the updater branch,
    /// inventory is always complete and no restart is reported. Its evidence text is picked in
    /// priority order: active update, older instance still running, target satisfied, not yet
    /// verified.
    /// </summary>
    private static async Task<NativeInstalledProof> InspectNative(
        PreparedPackage plan,
        CancellationToken token)
    {
        if (plan.VisualStudio is not null)
        {
            VisualStudioServicingVerification proof = await VisualStudioServicing.VerifyAsync(
                plan.VisualStudio,
                token);
            return new NativeInstalledProof(
                proof.InventoryComplete,
                proof.ProductPresent,
                proof.TargetSatisfied,
                proof.InstalledVersion,
                proof.OperationActive,
                proof.RestartRequired,
                proof.Evidence);
        }
        GitHubDesktopInstalledProof github = GitHubDesktopUpdater.Verify(plan.GitHubDesktop!);
        return new NativeInstalledProof(
            true,
            github.ProductPresent,
            github.TargetSatisfied,
            github.InstalledVersion,
            github.OperationActive,
            false,
            github.OperationActive
                ? "GitHub Desktop's native update or self-update is still active; installer exclusion is retained."
                : github.OldApplicationActive
                    ? "The exact update is staged. Close the older GitHub Desktop instance normally so activation can be verified; DD Backup never closes it."
                    : github.TargetSatisfied
                        ? "Fresh same-user registration and the signed exact-version GitHub Desktop executable match the prepared target. No old application or native updater remains active."
                        : "The native GitHub Desktop update is not yet verified against its exact installed target. Staged files or a successful updater exit alone are not completion proof.");
    }
    /// <summary>
    /// Re-derives a native outcome from the stored plan and exit receipt. While activity continues,
    /// or when no exit receipt exists, it reports Running (earlier Blocked, Failed or Cancelled
    /// states are kept). result.json is rewritten only when the derived state differs from the
    /// previous one.
    /// </summary>
    private static async Task<DeviceBrokerResponse> VerifyNative(
        DeviceBrokerRequest request,
        string directory,
        DeviceBrokerResponse previous,
        CancellationToken token)
    {
        try
        {
            PreparedPackage plan = Read<PreparedPackage>(Path.Combine(directory, "prepared.json"));
            ValidateNativePlan(request, plan);
            if (NativeOperationActive(plan))
            {
                return previous with
                {
                    State = "Running",
                    InventoryComplete = false,
                    TargetSatisfied = false,
                    Evidence = "A detached native updater remains active. The committed installer is not cancelled, repeated or declared complete."
                };
            }
            string exitPath = Path.Combine(directory, NativeExitFile);
            if (!File.Exists(exitPath))
            {
                return previous with
                {
                    InventoryComplete = false,
                    TargetSatisfied = false,
                    Evidence = "No authenticated native-updater exit receipt exists. A registered target alone cannot certify this transaction; a committed indeterminate operation retains exclusion.",
                    State = previous.State is "Blocked" or "Failed" or "Cancelled"
                        ? previous.State
                        : "Running"
                };
            }
            NativeInstallerExit exit = Read<NativeInstallerExit>(exitPath);
            // The receipt must carry its format tag, match this transaction and candidate, name a
            // positive process id, start no earlier than the plan was prepared, end no earlier
            // than it started, and end no more than 30 seconds in the future.
            if (exit.Format != "dd-backup-native-updater-exit-1" ||
                exit.TransactionId != request.TransactionId || exit.CandidateId != request.CandidateId ||
                exit.ProcessId < 1 || exit.StartedUtc < plan.PreparedUtc ||
                exit.CompletedUtc < exit.StartedUtc ||
                exit.CompletedUtc > DateTimeOffset.UtcNow.AddSeconds(30))
            {
                throw new InvalidDataException("The native updater exit receipt does not match its protected preparation.");
            }
            NativeInstalledProof proof = await InspectNative(plan, token);
            DeviceBrokerResponse response = NativeResponse(request, NativeResultState(true, exit.ExitCode, proof.OperationActive, proof.RestartRequired), exit.ExitCode, proof);
            if (response.State != previous.State)
            {
                Save(Path.Combine(directory, "result.json"), response);
            }
            return response;
        }
        catch (Exception error) when (error is not OperationCanceledException and not (OutOfMemoryException or StackOverflowException))
        {
            return previous with
            {
                InventoryComplete = false,
                TargetSatisfied = false,
                Evidence = "The protected native updater receipt remains available, but fresh native completion verification is unavailable. No successful update is inferred."
            };
        }
    }

    /// <summary>
    /// Fetches the current PowerShell servicing offer. It requires a machine-scope catalogue
    /// correlation and a local installation, an offer whose target equals the request, and no
    /// running instance. Both prepare and commit call it, so commit repeats every check.
    /// </summary>
    private static async Task<PowerShellServicingOffer> PowerShellOffer(
        DeviceBrokerRequest request,
        CancellationToken token)
    {
        PackageCatalogSession session = await PackageCatalogSession.OpenAsync(token);
        CatalogPackage? package = await session.FindAsync("Microsoft.PowerShell", token);
        if (package?.InstalledVersion is null ||
            !PackageCatalogSession.IsMachine(PackageCatalogSession.Metadata(
                package.InstalledVersion,
                PackageVersionMetadataField.InstalledScope)))
        {
            throw new IOException("The existing PowerShell machine installation is not correlated with the official catalogue.");
        }
        PowerShellInstallation current = PowerShellServicing.Installed()
            ?? throw new IOException("The original PowerShell MSI is unavailable.");
        PowerShellServicingOffer? offer = await PowerShellServicing.FindOffer(session, current, token);
        if (offer is null || offer.TargetVersion != request.TargetVersion)
        {
            throw new IOException("The exact PowerShell servicing offer changed; review it again.");
        }
        if (PackageProcessGuard.IsRunning(PackageUpdateRecipes.Find("Microsoft.PowerShell"), current.Directory))
        {
            throw new IOException("Close this application before updating. DD Backup never closes applications.");
        }
        return offer;
    }

    /// <summary>
    /// Prepares a PowerShell servicing update. It requires an empty payload directory, downloads
    /// the offer's installer and stores a plan with fixed Wix, System and X64 values, which Install
    /// compares again after fetching a fresh offer.
    /// </summary>
    private static async Task<DeviceBrokerResponse> PreparePowerShell(
        DeviceBrokerRequest request,
        string directory,
        CancellationToken token)
    {
        try
        {
            PowerShellServicingOffer offer = await PowerShellOffer(request, token);
            string payload = Path.Combine(directory, "payload");
            ProtectedMaintenanceFiles.CreateJobDirectory(payload);
            if (Directory.EnumerateFileSystemEntries(payload).Any())
            {
                throw new IOException("A previous payload exists for this preparation. Use a new transaction.");
            }
            string installer = await PowerShellServicing.Download(offer, payload, token);
            ProtectedMaintenanceFiles.DemandProtected(installer, false);
            PreparedPackage plan = new()
            {
                CandidateId = request.CandidateId,
                TransactionId = request.TransactionId,
                PackageId = request.PackageId,
                TargetVersion = request.TargetVersion,
                InstalledVersion = offer.Installed.Version,
                FileName = Path.GetRelativePath(directory, installer),
                Sha256 = offer.Sha256,
                Publisher = PackageInstallerTrust.Verify(installer, request.PackageId),
                InstallerType = "Wix",
                InstalledScope = "System",
                InstallerArchitecture = "X64",
                PowerShellServicing = true
            };
            Save(Path.Combine(directory, "prepared.json"), plan);
            return Response(request, "Ready") with
            {
                SignatureVerified = true,
                ApplicabilityVerified = true,
                Silent = true,
                NoForcedRestart = true,
                NoApplicationTermination = true,
                NoElevationPrompt = true,
                DurableHandoff = true,
                InstalledVersion = plan.InstalledVersion,
                Evidence = "Existing signed PowerShell 7.6 x64 machine MSI; same supported branch; fresh no-pins snapshot; exact official WinGet manifest/version/hash; trusted Microsoft publisher and identical installed/candidate MSI UpgradeCode verified. No MSIX migration or application termination. Commit repeats these checks."
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            // The failure is recorded under a single stage name, so the record does not say which
            // servicing step failed.
            RecordFailure(directory, "prepare", "powershell-servicing", error);
            return Response(request, "Blocked", SafeReason(error)) with { ErrorCode = error.HResult };
        }
    }
}
