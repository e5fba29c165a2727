/*
 * The adapter turns package inventory reports into application update candidates and drives their
 * installs through a device broker. Discovery sends the already-known candidates to the inventory
 * and validates the report. It then turns each reported update into a candidate and keeps only
 * proofs whose identity matches a requested target. Whether a reviewed candidate counts as silent
 * or as needing administrator setup depends on whether the broker is available at that moment. An
 * install runs PrepareAsync, then InstallAsync with the same transaction before the preparation
 * expires, then VerifyAsync through broker status or a fresh inventory; DiscardAsync cancels an
 * unused preparation. Every call shares the same inventory and broker instances.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.PackageMaintenance;

namespace RENLAVO.Backup.Core
{
    /// <summary>
    /// Current-boot package update adapter. Winget is a read-only detector.
    /// </summary>
    public sealed class WindowsPackageUpdateAdapter : IMaintenanceUpdateAdapter
    {
        /// <summary>
        /// Stamped as AdapterId on every candidate built here, and checked by RefreshCapabilities,
        /// DiscoverAsync and DemandCandidate, so candidates stored under another value are passed
        /// over or rejected.
        /// </summary>
        public const string Id = "winget-official-v1";
        private const int BackendRevision = 3;
        private readonly IMaintenancePackageInventory inventory;
        private readonly IMaintenanceDeviceBroker broker;

        /// <summary>
        /// DiscoverAsync throws for any domain other than the single one listed here.
        /// </summary>
        public IReadOnlyCollection<MaintenanceUpdateDomain> Domains { get; }
            = new[] { MaintenanceUpdateDomain.Applications };

        /// <summary>
        /// Either dependency may be injected; a null argument falls back to the default Windows
        /// inventory or broker client.
        /// </summary>
        public WindowsPackageUpdateAdapter(
            IMaintenancePackageInventory inventory = null,
            IMaintenanceDeviceBroker broker = null)
        {
            this.inventory = inventory ?? new WindowsPackageInventory();
            this.broker = broker ?? new MaintenanceDeviceBrokerClient();
        }

        /// <summary>
        /// Math.Max(9, 3) yields 9, so the reported revision stays 9 until BackendRevision exceeds
        /// 9.
        /// </summary>
        public int DiscoveryRevision { get { return Math.Max(9, BackendRevision); } }

        /// <summary>
        /// Re-evaluates stored candidates against the broker's current availability without running
        /// discovery again. Order and count are preserved, and foreign candidates, other domains
        /// and packages without a recipe from PackageUpdateRecipes.Find pass through unchanged.
        /// </summary>
        public IReadOnlyList<MaintenanceUpdateCandidate> RefreshCapabilities(
            IReadOnlyList<MaintenanceUpdateCandidate> candidates)
        {
            // Read once so every candidate in this call sees the same availability.
            bool available = broker.IsAvailable;
            return candidates.Select(candidate =>
            {
                if (candidate.Domain != MaintenanceUpdateDomain.Applications
                    || candidate.AdapterId != Id
                    || PackageUpdateRecipes.Find(candidate.ProductKey) == null)
                {
                    return candidate;
                }
                // Only candidates blocked solely by the missing broker are promoted; a candidate
                // RequiresAdministrator for any other resolution keeps its state even when the
                // broker is present.
                bool administratorCandidate = candidate.Capability == MaintenanceUpdateCapability.RequiresAdministrator
                    && candidate.Resolution == MaintenanceUpdateResolution.AdministratorSetup;
                if (available && administratorCandidate)
                {
                    return candidate with
                    {
                        Capability = MaintenanceUpdateCapability.Silent,
                        BlockedReason = "",
                        Resolution = MaintenanceUpdateResolution.None,
                        ResolutionLabel = "",
                        ResolutionUri = ""
                    };
                }
                // Reverse case: silent candidates whose resolution is None or CloseApplication are
                // demoted when the broker is gone. The wording matches Candidate so both paths
                // show the same message.
                if (!available && candidate.Capability == MaintenanceUpdateCapability.Silent
                    && candidate.Resolution is MaintenanceUpdateResolution.None or MaintenanceUpdateResolution.CloseApplication)
                {
                    return candidate with
                    {
                        Capability = MaintenanceUpdateCapability.RequiresAdministrator,
                        BlockedReason = "Install the optional administrator maintenance component to enable unattended machine application updates.",
                        Resolution = MaintenanceUpdateResolution.AdministratorSetup,
                        ResolutionLabel = "Set up automatic updating",
                        ResolutionUri = ""
                    };
                }
                return candidate;
            }).ToArray();
        }

        /// <summary>
        /// ProductKey is the upper-cased package id from Candidate, which is why proofs are later
        /// compared to PackageId case-insensitively.
        /// </summary>
        private static PackageInventoryTarget Target(MaintenanceUpdateCandidate c) => new()
        {
            CandidateId = c.Id,
            PackageId = c.ProductKey,
            TargetVersion = c.TargetVersion
        };

        /// <summary>
        /// Guards every broker-facing method. Besides checking domain, adapter and the protocol
        /// formats, it recomputes Identity from domain, product key and target version, so a
        /// candidate whose fields no longer match its Id is rejected with InvalidDataException.
        /// </summary>
        private static void DemandCandidate(MaintenanceUpdateCandidate c)
        {
            if (c.Domain != MaintenanceUpdateDomain.Applications || c.AdapterId != Id
                || !PackageUpdateProtocol.PackageId(c.ProductKey)
                || !PackageUpdateProtocol.Version(c.TargetVersion)
                || c.Id != MaintenanceUpdateCandidate.Identity(c.Domain, c.ProductKey, c.TargetVersion))
            {
                throw new InvalidDataException("The application update identity is outside this adapter.");
            }
        }

        public async Task<MaintenanceUpdateDiscoveryReport> DiscoverAsync(
            MaintenanceUpdateDomain domain,
            IReadOnlyList<MaintenanceUpdateItem> known,
            CancellationToken token)
        {
            // Only the Applications domain is accepted here.
            if (domain != MaintenanceUpdateDomain.Applications) throw new ArgumentOutOfRangeException(nameof(domain));
            // Proofs are requested only for this adapter's items that do not already need
            // verification and are not mid-preparation. Duplicates by candidate id are dropped,
            // keeping the first, and the list is capped at 512 targets.
            var expected = known
                .Where(i => i.Candidate.Domain == domain
                    && i.Candidate.AdapterId == Id
                    && !MaintenanceUpdates.NeedsVerification(i)
                    && i.Phase != MaintenanceUpdatePhase.Preparing)
                .Select(i => Target(i.Candidate))
                .DistinctBy(t => t.CandidateId)
                .Take(512)
                .ToList();
            var report = await inventory.DiscoverAsync(new PackageInventoryRequest { Known = expected }, token);
            // The report is validated before any of its fields are read.
            PackageUpdateProtocol.Validate(report);
            bool available = broker.IsAvailable;
            // Every candidate shares the report's collection time and one availability reading.
            var candidates = report.Updates.Select(u => Candidate(u, report.CollectedUtc, available)).ToList();
            // ToDictionary cannot hit a duplicate key because DistinctBy already removed repeated
            // ids.
            var expectedById = expected.ToDictionary(t => t.CandidateId, StringComparer.Ordinal);
            var verifications = new List<MaintenanceUpdateVerification>();
            foreach (var proof in report.Verifications)
            {
                // A proof must match a requested id, its package id ignoring case, and the exact
                // target version. A mismatch throws and fails the whole discovery rather than
                // dropping that proof.
                if (!expectedById.TryGetValue(proof.CandidateId, out var target)
                    || !target.PackageId.Equals(proof.PackageId, StringComparison.OrdinalIgnoreCase)
                    || target.TargetVersion != proof.TargetVersion)
                {
                    throw new InvalidDataException("An installed application proof has an unexpected identity.");
                }
                verifications.Add(Proof(proof, report));
            }
            // Each inventory issue string is wrapped with the same fixed category and status text.
            return new MaintenanceUpdateDiscoveryReport
            {
                Domain = domain,
                Completed = report.Completed,
                Limited = report.Limited,
                CollectedUtc = report.CollectedUtc,
                Scope = report.Scope,
                Candidates = candidates,
                Verifications = verifications,
                Issues = report.Issues.Select(s => new MaintenanceDiagnosticIssue(
                    "Application catalogue", "Unavailable", s)).ToList()
            };
        }

        /// <summary>
        /// An update is installable only when the inventory knows a silent recipe, nothing blocks
        /// it, a recipe resolves for its id, installer type and scope, and the scope matches.
        /// Installable updates become Silent with no resolution when the broker is available,
        /// otherwise RequiresAdministrator with AdministratorSetup. Everything else becomes
        /// UserActionRequired with OpenSource.
        /// </summary>
        public static MaintenanceUpdateCandidate Candidate(PackageUpdateDescriptor u, DateTimeOffset observed,
            bool brokerAvailable)
        {
            // Upper-casing makes the identity and product key independent of the catalogue's
            // letter case.
            string package = u.PackageId.ToUpperInvariant();
            var recipe = PackageUpdateRecipes.Resolve(u.PackageId, u.InstallerType, u.InstalledScope);
            bool reviewed = recipe != null;
            // Machine scope always matches. User scope matches only when the installer prohibits
            // elevation or the recipe uses the GitHubDesktopUpdater installer.
            bool scopeMatches = PackageUpdateRecipes.IsMachine(u.InstalledScope)
                || (PackageUpdateRecipes.IsUser(u.InstalledScope)
                    && (u.InstallerElevationRequirement == "ElevationProhibited"
                        || recipe?.Installer == ReviewedPackageInstaller.GitHubDesktopUpdater));
            // The inventory's block reason wins; otherwise the recipe's version restriction
            // applies, and an empty string means unblocked.
            string blocked = u.BlockedReason.Length > 0 ? u.BlockedReason
                : PackageUpdateRecipes.VersionRestriction(u.PackageId, u.InstalledVersion, u.TargetVersion);
            bool canInstall = u.KnownSilentRecipe && blocked.Length == 0
                && reviewed && scopeMatches;
            // For blocked updates the label and URI come from the recipe's resolution source when
            // it is non-empty, else "Review package guidance" and the package SourceUri. An
            // unparseable importance becomes Unknown, and a blank name falls back to the package
            // id.
            return new MaintenanceUpdateCandidate
            {
                // Manifest installer metadata can change while Version stays the
                // same. The target belongs to the identity before any protected
                // transaction receives it.
                Id = MaintenanceUpdateCandidate.Identity(
                    MaintenanceUpdateDomain.Applications, package, u.TargetVersion),
                Domain = MaintenanceUpdateDomain.Applications,
                ProductKey = package,
                Title = string.IsNullOrWhiteSpace(u.Name) ? u.PackageId : u.Name,
                Vendor = u.Publisher,
                InstalledVersion = u.InstalledVersion,
                TargetVersion = u.TargetVersion,
                SourceUri = u.SourceUri,
                AdapterId = Id,
                ObservedUtc = observed,
                Importance = Enum.TryParse<MaintenanceUpdateImportance>(u.Importance, out var importance)
                    ? importance : MaintenanceUpdateImportance.Unknown,
                ImportanceEvidence = u.ImportanceEvidence,
                Capability = canInstall
                    ? (brokerAvailable ? MaintenanceUpdateCapability.Silent
                        : MaintenanceUpdateCapability.RequiresAdministrator)
                    : MaintenanceUpdateCapability.UserActionRequired,
                BlockedReason = canInstall
                    ? (brokerAvailable ? ""
                        : "Install the optional administrator maintenance component to enable unattended machine application updates.")
                    : (blocked.Length > 0 ? blocked
                        : "No reviewed unattended installer is available for this package and installed scope."),
                Resolution = canInstall
                    ? (brokerAvailable ? MaintenanceUpdateResolution.None
                        : MaintenanceUpdateResolution.AdministratorSetup)
                    : MaintenanceUpdateResolution.OpenSource,
                ResolutionLabel = canInstall
                    ? (brokerAvailable ? "" : "Set up automatic updating")
                    : (PackageUpdateRecipes.ResolutionSource(u.PackageId).Length > 0
                        ? PackageUpdateRecipes.ResolutionLabel(u.PackageId)
                        : "Review package guidance"),
                ResolutionUri = canInstall
                    ? ""
                    : (string.IsNullOrEmpty(PackageUpdateRecipes.ResolutionSource(u.PackageId))
                        ? u.SourceUri
                        : PackageUpdateRecipes.ResolutionSource(u.PackageId)),
                Detail = recipe?.NativeUpdater == true
                    ? $"Official WinGet catalogue. Installed scope: {u.InstalledScope}. Uses the reviewed installed vendor updater after protected preparation. Application closure and restart remain user decisions."
                    : $"Official WinGet catalogue. Installed scope: {u.InstalledScope}. Installer: {u.InstallerType}. Unsupported installers remain suggestions until a reviewed unattended adapter exists."
            };
        }

        /// <summary>
        /// Converts one inventory proof into a verification whose completeness also depends on the
        /// whole report.
        /// </summary>
        private static MaintenanceUpdateVerification Proof(PackageInventoryProof p, PackageInventoryReport report)
        {
            // An installed version is allowed only when the product is present, and target
            // satisfaction requires presence plus a version. Example: ProductPresent false with
            // InstalledVersion "1.0" gives false here, so InventoryComplete and TargetSatisfied
            // both become false.
            bool productShapeValid = (p.ProductPresent || p.InstalledVersion.Length == 0)
                && (!p.TargetSatisfied || (p.ProductPresent && p.InstalledVersion.Length > 0));
            // TargetSatisfied is reported only when this completeness holds, so a partial report
            // never confirms an update.
            bool inventoryComplete = p.InventoryComplete && report.Completed && productShapeValid;
            return new MaintenanceUpdateVerification
            {
                CandidateId = p.CandidateId,
                Domain = MaintenanceUpdateDomain.Applications,
                ProductKey = p.PackageId.ToUpperInvariant(),
                TargetVersion = p.TargetVersion,
                ObservedUtc = report.CollectedUtc,
                InventoryComplete = inventoryComplete,
                ProductPresent = p.ProductPresent,
                TargetSatisfied = inventoryComplete && p.TargetSatisfied,
                InstalledVersion = p.InstalledVersion,
                Evidence = "Fresh official-source installed-package correlation. Coverage does not include other user accounts or uncorrelated applications."
            };
        }

        /// <summary>
        /// Every broker message for a candidate carries the same candidate, transaction, package
        /// and version; only Operation differs, and DeviceBrokerProtocol.Validate checks each
        /// response against its request.
        /// </summary>
        private static DeviceBrokerRequest Request(MaintenanceUpdateCandidate c, string transaction,
            DeviceBrokerOperation operation) => new()
        {
            Kind = DeviceBrokerKind.Package,
            Operation = operation,
            Domain = MaintenanceUpdateDomain.Applications.ToString(),
            CandidateId = c.Id,
            TransactionId = transaction,
            PackageId = c.ProductKey,
            TargetVersion = c.TargetVersion
        };

        /// <summary>
        /// Each call opens a new transaction and returns a preparation that InstallAsync accepts
        /// only if every safety flag is true.
        /// </summary>
        public async Task<MaintenanceUpdatePreparation> PrepareAsync(
            MaintenanceUpdateCandidate candidate,
            CancellationToken token)
        {
            DemandCandidate(candidate);
            // The "N" format gives 32 hex digits without hyphens.
            string transaction = Guid.NewGuid().ToString("N");
            var request = Request(candidate, transaction, DeviceBrokerOperation.Prepare);
            DeviceBrokerResponse response;
            try
            {
                response = await broker.SendAsync(request, token);
                DeviceBrokerProtocol.Validate(response, request);
            }
            catch (OperationCanceledException)
            {
                // The caller's token is already cancelled, so the cancel message gets its own
                // three-second deadline.
                using var cancelDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                try
                {
                    // WaitAsync bounds the wait even if SendAsync ignores the token. Every failure
                    // is swallowed, so the caller sees the original cancellation, which is
                    // rethrown below; other exceptions propagate without a cancel request.
                    await broker.SendAsync(request with { Operation = DeviceBrokerOperation.CancelPreparation },
                        cancelDeadline.Token).WaitAsync(cancelDeadline.Token);
                }
                catch { }
                throw;
            }
            // Detection depends on the broker's exact message prefix, compared ordinally.
            bool closeRequired = response.BlockedReason.StartsWith("Close this application", StringComparison.Ordinal);
            // Retryable only for a Blocked state not caused by an open application whose error
            // code is one of the listed values.
            bool retryable = response.State == "Blocked" && !closeRequired
                && response.ErrorCode is unchecked((int)0x80070020)
                    or unchecked((int)0x800704CF)
                    or unchecked((int)0x800705B4)
                    or unchecked((int)0x80072EE2)
                    or unchecked((int)0x80072EFD)
                    or unchecked((int)0x80072EFE);
            // A preparation stays valid for 14 minutes.
            return new MaintenanceUpdatePreparation
            {
                CandidateId = candidate.Id,
                AdapterId = Id,
                TransactionId = transaction,
                PreparedUtc = DateTimeOffset.UtcNow,
                ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(14),
                SignatureVerified = response.State == "Ready" && response.SignatureVerified,
                ApplicabilityVerified = response.State == "Ready" && response.ApplicabilityVerified,
                Silent = response.State == "Ready" && response.Silent,
                NoForcedRestart = response.NoForcedRestart,
                NoApplicationTermination = response.NoApplicationTermination,
                NoElevationPrompt = response.NoElevationPrompt,
                DurableHandoff = response.State == "Ready" && response.DurableHandoff,
                BlockedReason = response.BlockedReason,
                Evidence = response.Evidence,
                Retryable = retryable,
                Resolution = response.State == "Ready" || retryable ? MaintenanceUpdateResolution.None
                    : (closeRequired ? MaintenanceUpdateResolution.CloseApplication
                        : (broker.IsAvailable
                            ? MaintenanceUpdateResolution.OpenSource
                            : MaintenanceUpdateResolution.AdministratorSetup)),
                ResolutionLabel = closeRequired ? "Close the application"
                    : (broker.IsAvailable
                        ? (PackageUpdateRecipes.ResolutionSource(candidate.ProductKey).Length > 0
                            ? PackageUpdateRecipes.ResolutionLabel(candidate.ProductKey)
                            : "Review package guidance")
                        : "Set up automatic updating"),
                ResolutionUri = closeRequired
                    ? ""
                    : (broker.IsAvailable
                        ? (string.IsNullOrEmpty(PackageUpdateRecipes.ResolutionSource(candidate.ProductKey))
                            ? candidate.SourceUri
                            : PackageUpdateRecipes.ResolutionSource(candidate.ProductKey))
                        : "")
            };
        }

        /// <summary>
        /// Rejects the preparation unless it belongs to this candidate and adapter, has a
        /// well-formed transaction, has not expired and has every unattended-update flag set.
        /// </summary>
        public async Task<MaintenanceUpdateInstallResult> InstallAsync(MaintenanceUpdateCandidate candidate,
            MaintenanceUpdatePreparation preparation, CancellationToken token)
        {
            DemandCandidate(candidate);
            if (preparation.CandidateId != candidate.Id || preparation.AdapterId != Id
                || !DeviceBrokerProtocol.Transaction(preparation.TransactionId)
                || preparation.ExpiresUtc <= DateTimeOffset.UtcNow || !preparation.SignatureVerified
                || !preparation.ApplicabilityVerified || !preparation.Silent
                || !preparation.NoForcedRestart || !preparation.NoApplicationTermination
                || !preparation.NoElevationPrompt || !preparation.DurableHandoff)
            {
                throw new InvalidDataException("The exact protected package preparation did not meet every unattended-update condition.");
            }
            var request = Request(candidate, preparation.TransactionId, DeviceBrokerOperation.Commit);
            // The commit is sent with CancellationToken.None, so the caller's token cannot abort
            // it once sent.
            var response = await broker.SendAsync(request, CancellationToken.None);
            DeviceBrokerProtocol.Validate(response, request);
            // Detail prefers the broker's block reason and falls back to its evidence.
            return new MaintenanceUpdateInstallResult
            {
                TransactionId = request.TransactionId,
                TransactionVerified = response.TransactionVerified,
                InstallerState = InstallerState(response.State),
                Detail = response.BlockedReason.Length > 0 ? response.BlockedReason : response.Evidence
            };
        }

        /// <summary>
        /// An item with a well-formed transaction id is checked through broker status; otherwise a
        /// single-target inventory run supplies the proof.
        /// </summary>
        public async Task<MaintenanceUpdateVerification> VerifyAsync(MaintenanceUpdateItem item,
            CancellationToken token)
        {
            var candidate = item.Candidate;
            DemandCandidate(candidate);
            if (DeviceBrokerProtocol.Transaction(item.TransactionId))
            {
                var request = Request(candidate, item.TransactionId, DeviceBrokerOperation.Status);
                var status = await broker.SendAsync(request, token);
                DeviceBrokerProtocol.Validate(status, request);
                return new MaintenanceUpdateVerification
                {
                    CandidateId = candidate.Id,
                    Domain = candidate.Domain,
                    ProductKey = candidate.ProductKey,
                    TargetVersion = candidate.TargetVersion,
                    ObservedUtc = DateTimeOffset.UtcNow,
                    InventoryComplete = status.InventoryComplete,
                    ProductPresent = status.ProductPresent,
                    TargetSatisfied = status.State != "RestartRequired" && status.TargetSatisfied,
                    InstalledVersion = status.InstalledVersion,
                    InstallerState = InstallerState(status.State),
                    TransactionVerified = status.TransactionVerified,
                    TransactionId = request.TransactionId,
                    Evidence = status.State == "Failed" && status.BlockedReason.Length > 0
                        ? status.BlockedReason : status.Evidence
                };
            }
            var report = await inventory.DiscoverAsync(new PackageInventoryRequest
            {
                Known = new List<PackageInventoryTarget> { Target(candidate) }
            }, token);
            PackageUpdateProtocol.Validate(report);
            // SingleOrDefault throws if more than one proof matches the same candidate.
            var proof = report.Verifications.SingleOrDefault(p =>
                p.CandidateId == candidate.Id
                && p.PackageId.Equals(candidate.ProductKey, StringComparison.OrdinalIgnoreCase)
                && p.TargetVersion == candidate.TargetVersion);
            // Without a matching proof the verification is incomplete and leaves ObservedUtc
            // unset.
            return proof is null
                ? new MaintenanceUpdateVerification
                {
                    CandidateId = candidate.Id,
                    Domain = candidate.Domain,
                    ProductKey = candidate.ProductKey,
                    TargetVersion = candidate.TargetVersion,
                    InventoryComplete = false,
                    Evidence = "No exact installed-package proof was returned."
                }
                : Proof(proof, report);
        }

        /// <summary>
        /// A best-effort cancel of a preparation that will not be committed.
        /// </summary>
        public async Task DiscardAsync(MaintenanceUpdateCandidate candidate,
            MaintenanceUpdatePreparation preparation)
        {
            // A null preparation or malformed transaction returns before DemandCandidate, so
            // discarding nothing never throws.
            if (preparation is null || !DeviceBrokerProtocol.Transaction(preparation.TransactionId))
            {
                return;
            }
            DemandCandidate(candidate);
            // The three-second deadline and swallowed exceptions keep a slow or failing broker
            // from blocking or failing the discard.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                await broker.SendAsync(Request(candidate, preparation.TransactionId, DeviceBrokerOperation.CancelPreparation),
                    deadline.Token).WaitAsync(deadline.Token);
            }
            catch { }
        }

        /// <summary>
        /// Ready, Blocked and Cancelled all mean no installer ran. Any unrecognised state, null
        /// included, maps to Unknown.
        /// </summary>
        private static MaintenanceInstallerState InstallerState(string state) => state switch
        {
            "Ready" or "Blocked" or "Cancelled" => MaintenanceInstallerState.NotStarted,
            "Running" => MaintenanceInstallerState.Running,
            "Succeeded" => MaintenanceInstallerState.Succeeded,
            "Failed" => MaintenanceInstallerState.Failed,
            "RestartRequired" => MaintenanceInstallerState.RestartRequired,
            _ => MaintenanceInstallerState.Unknown
        };
    }
}
