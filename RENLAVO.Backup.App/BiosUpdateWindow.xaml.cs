/*
 * Drives a step-by-step window for a firmware update: the card action picks whether it opens on
 * the USB-drive page, the email page or the instructions page, which leads on to the restart page.
 * Every page change and flag change ends in Render, which recomputes the visibility and enabled
 * state of each control from page, busy, restarting, formatting and the related flags. Long
 * operations go through RunAction, which holds busy, shows a progress status, turns exceptions
 * into a status message and closes the window afterwards if a close was requested meanwhile. The
 * work itself is delegated to the injected BiosWizardActions, and the closing token lets a user's
 * close cancel drive listing and preparation. A drive that needs formatting detours through an
 * erase-review page before preparation runs with erase approval.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public partial class BiosUpdateWindow : Window
{
        /// <summary>
        /// Set only on success (a verified USB preparation or an accepted email), always together
        /// with closeRequested; it stays null when the window is closed any other way.
        /// </summary>
        internal string? CompletionNote { get; private set; }

        private readonly RENLAVO.Backup.Core.MaintenanceBiosPackage package;
        private readonly string previousVersion;
        private readonly BiosWizardActions actions;
        /// <summary>
        /// Cancelled by WindowClosing when the user closes during a busy action, passed to ListUsb
        /// and Prepare, and disposed in OnClosed.
        /// </summary>
        private readonly CancellationTokenSource closing = new();
        /// <summary>
        /// Taken from the constructor's prepared attempt or set by PrepareDrive; the restart step
        /// in NextClicked does nothing while it is null.
        /// </summary>
        private BiosUpdateAttempt? attempt;
        private BiosRestartPreflight? preflight;
        /// <summary>
        /// The drive shown on the erase-review page; it is cleared on Back, after an erase run and
        /// after a failed preparation, which keeps Erase disabled without a fresh review.
        /// </summary>
        private BiosUsbChoice? eraseSelection;
        private Page page;
        /// <summary>
        /// restarting turns true once a restart is accepted and is never cleared, locking
        /// navigation; requestingRestart and formatting make WindowClosing refuse to close;
        /// manualSetup switches to a plain restart; initialized keeps InitializeAsync to one run.
        /// </summary>
        private bool busy, closeRequested, manualSetup, requestingRestart, formatting, restarting, initialized;
        private string? status;

        internal BiosUpdateWindow(RENLAVO.Backup.Core.MaintenanceBiosPackage package, string previousVersion, RENLAVO.Backup.Core.BiosUpdateAttempt? prepared, BiosCardAction action, bool hasInstructions, BiosWizardActions actions) {
            this.package = package; this.previousVersion = previousVersion; this.actions = actions;
            InitializeComponent();
            // Caps the size at the work area minus 25 pixels but never below the minimum size, so
            // a small screen cannot push a maximum under its minimum.
            MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 25);
            MaxWidth = Math.Max(MinWidth, SystemParameters.WorkArea.Width - 25);
            Board.Text = "ASUS " + package.Board;
            Versions.Text = string.Format(L.T("Current BIOS {0}  →  Update {1}"), previousVersion, package.Version);
            UsbPicker.DisplayMemberPath = nameof(DriveChoice.Text);
            // Any action other than the three listed throws, so the window never starts on the
            // restart or erase-review page.
            page = action switch { BiosCardAction.Prepare => Page.Usb, BiosCardAction.Email => Page.Email, BiosCardAction.Restart => Page.Instructions,
                _ => throw new ArgumentOutOfRangeException(nameof(action)) };
            Title = L.T(action == BiosCardAction.Prepare ? "Download and Prepare USB Drive" : action == BiosCardAction.Email ? "Send Instructions via Email" : "Restart and Install");
            if (page != Page.Usb) {
                // A prepared attempt is kept only when its Package equals this package; otherwise
                // it is discarded.
                attempt = prepared?.Package == package ? prepared : null;
                if (page == Page.Instructions) {
                    // The instructions page shows the attempt's capsule name, so opening it
                    // without a matching prepared attempt fails in the constructor.
                    if (attempt is null)
                        throw new InvalidOperationException("Prepare the BIOS USB first.");
                    InstructionsText.Text = BiosInstructions.Text(package.Board, previousVersion, package.Version, attempt.CapsuleName);
                }
            }
            MissingInstructions.Visibility = Visible(!hasInstructions);
            // The first step runs on Loaded rather than in the constructor; the initialized guard
            // makes any further call a no-op.
            Loaded += async (_, _) => await InitializeAsync();
            Render();
        }

        internal async Task InitializeAsync() {
            if (initialized) return;
            initialized = true;
            if (page == Page.Usb)
                await RunAction("Checking USB drives…", async () => { await RefreshDrives(); status = null; });
            if (page == Page.Email) EmailAddress.Focus();
        }

        private static Visibility Visible(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

        private void Render() {
            if (!IsInitialized) return;
            StepNumber.Text = Title;
            // "Initialization" wording is chosen only when the target has a non-empty layout
            // fingerprint and zero original partitions, the same test ReviewErase uses for the
            // Erase button text.
            Heading.Text = L.T(page switch { Page.Usb => "Choose a USB drive", Page.Email => "Email the BIOS instructions", Page.Instructions => "Review the instructions before restarting", Page.EraseReview => eraseSelection?.FormatTarget?.LayoutFingerprint is { Length: > 0 } &&
                eraseSelection.FormatTarget.OriginalPartitionCount == 0 ? "Confirm USB initialization" : "Confirm USB erasure", _ => "Restart when you are ready" });
            EmailPage.Visibility = Visible(page == Page.Email);
            UsbPage.Visibility = Visible(page == Page.Usb);
            ErasePage.Visibility = Visible(page == Page.EraseReview);
            InstructionsPage.Visibility = Visible(page == Page.Instructions);
            RestartPage.Visibility = Visible(page == Page.Restart);
            Back.Visibility = Visible(page is Page.EraseReview or Page.Restart);
            Back.IsEnabled = !busy && !restarting;
            Next.Content = L.T(page switch { Page.Usb => "Download and prepare", Page.Email => "Send instructions", Page.Instructions => "Continue",
                _ => manualSetup ? "Restart now" : "Restart into firmware setup" });
            Next.Visibility = Visible(page != Page.EraseReview);
            Erase.IsEnabled = !busy && page == Page.EraseReview && eraseSelection is not null;
            Next.IsEnabled = !busy && !restarting && (page switch {
                Page.Usb => UsbPicker.SelectedItem is DriveChoice,
                Page.Email => MailAddress.TryCreate(EmailAddress.Text.Trim(), out var mail) && mail.Address == EmailAddress.Text.Trim() && string.IsNullOrEmpty(mail.DisplayName),
                Page.Instructions => true,
                Page.EraseReview => false,
                _ => preflight is { PowerReady: true } && WorkSaved.IsChecked == true && (preflight.Encryption != BiosProtectionState.On || RecoveryReady.IsChecked == true)
            });
            UsbPicker.IsEnabled = !busy && !restarting && UsbPicker.Items.Count > 0;
            var selected = UsbPicker.SelectedItem as DriveChoice;
            SelectionHint.Text = selected?.Explanation ?? "";
            SelectionHint.Visibility = Visible(selected is not null);
            UsbHint.Visibility = Visible(selected is null);
            RefreshUsb.IsEnabled = Recheck.IsEnabled = EmailAddress.IsEnabled = !busy && !restarting;
            RecoveryReady.IsEnabled = WorkSaved.IsEnabled = !busy && !restarting;
            // Closing is disabled in exactly the states where WindowClosing would veto it, and
            // once a close is already pending.
            CloseWizard.IsEnabled = !closeRequested && !requestingRestart && !formatting;
            StatusText.Text = status ?? "";
            StatusText.Visibility = Visible(!string.IsNullOrEmpty(status));
        }

        /// <summary>
        /// Clears status, so callers that need a progress message call RunAction after ShowPage, as
        /// the instructions step does.
        /// </summary>
        private void ShowPage(Page next) { page = next; status = null; PageScroll.ScrollToTop(); Render(); }

        private async Task RefreshDrives() {
            // Both lists are emptied first; if ListUsb then throws they stay empty and RunAction
            // reports the error.
            UsbPicker.Items.Clear(); UnavailableDrives.Items.Clear();
            var drives = await actions.ListUsb(closing.Token);
            foreach (var device in drives) {
                var fallback = !string.IsNullOrWhiteSpace(device.Label) ? device.Label
                    : !string.IsNullOrWhiteSpace(device.DiskName) ? device.DiskName : L.T("USB drive");
                var name = fallback;
                // "E:\" gives "Label (E:\)"; without a drive letter the disk number is shown, and
                // failing that the last 12 characters of the disk id, or all of it if shorter.
                if (HasLetter(device.Root)) name += " (" + device.Root + ")";
                else if (device.DiskNumber is int disk) name += " · " + L.F("Disk {0}", disk);
                else if (device.DeviceIdentity is { } identity) name += " · " + L.F("Device ID: {0}",
                    identity.DiskId[^Math.Min(12, identity.DiskId.Length)..]);
                // Size is added only for drives shown without a letter that have an identity;
                // 16,000,000,000 bytes divides to 16.0 GB.
                var text = !HasLetter(device.Root) && device.DeviceIdentity is { } detail
                    ? name + " · " + L.F("{0:N1} GB", detail.SizeBytes / 1_000_000_000.0)
                    : name;
                // Three outcomes: an eligible drive is ready, a format target needs erasing,
                // anything else lands in the unavailable list. The eligible check comes first
                // here.
                if (device.EligibleDrive is not null)
                    UsbPicker.Items.Add(new DriveChoice(device, name,
                        text + " · " + L.T("Ready for BIOS"),
                        L.T("DD Backup will copy the BIOS file and read it back to verify it. Your other files stay on the drive.")));
                else {
                    var details = new System.Collections.Generic.List<string>();
                    if (!string.IsNullOrWhiteSpace(device.FileSystem))
                        details.Add(string.Format(L.T("Format: {0}"), device.FileSystem));
                    if (!string.IsNullOrWhiteSpace(device.Health))
                        details.Add(string.Format(L.T("Volume health: {0}"), L.T(device.Health)));
                    // Disk health is added only when it differs from volume health and either
                    // volume health is blank or disk health is not "Healthy", so a healthy disk
                    // under a flagged volume is not repeated.
                    if (!string.IsNullOrWhiteSpace(device.DiskHealth) && device.DiskHealth != device.Health)
                        if (string.IsNullOrWhiteSpace(device.Health) || !device.DiskHealth.Equals("Healthy", StringComparison.OrdinalIgnoreCase))
                            details.Add(string.Format(L.T("Device health: {0}"), L.T(device.DiskHealth)));
                    if (!string.IsNullOrWhiteSpace(device.OperationalStatus) && !device.OperationalStatus.Equals("OK", StringComparison.OrdinalIgnoreCase))
                        details.Add(string.Format(L.T("Windows status: {0}"), L.T(device.OperationalStatus)));
                    var facts = string.Join(" · ", details);
                    var reasons = string.Join(" ", device.Issues.Select(L.T));
                    // Facts and reasons go on separate lines; without facts only the reasons
                    // remain.
                    var why = facts.Length > 0 ? facts + "\n" + reasons : reasons;
                    if (device.FormatTarget is not null)
                        UsbPicker.Items.Add(new DriveChoice(device, name,
                            text + " · " + L.T("Formatting needed"),
                            why + "\n" + L.T("Preparing this USB requires erasing it. You will review the drive and confirm before formatting starts.")
                                + (device.OriginalPartitions.Count > 0 ? "\n" + PartitionList(device) : "")));
                    else
                        UnavailableDrives.Items.Add(new UnavailableDrive(name, why));
                }
            }
            // No drive is preselected, so Next stays disabled until the user chooses one.
            UsbPicker.SelectedIndex = -1;
            UsbHint.Text = L.T(drives.Count == 0 ? "Plug in a USB drive, then choose Refresh drives."
                : UsbPicker.Items.Count == 0 ? "The attached USB cannot be used. Connect a healthy USB drive with one FAT32 partition, then choose Refresh drives."
                : "Choose the USB drive you want to use.");
        }

        private async Task CheckRestart() {
            // Clearing preflight and both checkboxes keeps Next disabled until a new result
            // arrives; this also runs when switching to manual setup.
            preflight = null;
            RecoveryReady.IsChecked = WorkSaved.IsChecked = false;
            RestartAdvice.Text = L.T(manualSetup
                ? "Windows could not open firmware setup directly. Restart and tap Delete or F2 as soon as the ASUS logo appears."
                : "Leave the USB plugged in. In firmware setup, follow your instructions and approve the update in ASUS EZ Flash.");
            ProtectionAdvice.Text = L.T("Checking power and drive encryption…"); RecoveryReady.Visibility = Visibility.Collapsed;
            Render();
            // If Preflight throws, preflight stays null, Next stays disabled and the advice text
            // still reads as checking.
            preflight = await actions.Preflight();
            var power = preflight.PowerReady ? "Power is ready." : "Connect the PC to AC power, then choose Check again.";
            var encryption = preflight.Encryption switch {
                BiosProtectionState.Off => "BitLocker protection is off on the Windows drive.",
                BiosProtectionState.On => "BitLocker protects the Windows drive. Have its recovery key available on paper or on another device.",
                _ => "Windows will check encryption with administrator access. If BitLocker is on, you will need its recovery key before the PC can restart."
            };
            ProtectionAdvice.Text = L.T(power) + "\n" + L.T(encryption);
            // The recovery box is shown for On and for an unknown state, though only On makes it
            // required in Render.
            RecoveryReady.Visibility = Visible(preflight.Encryption != BiosProtectionState.Off);
        }

        private async Task RunAction(string progress, Func<Task> action) {
            // A call made while busy or restarting is dropped, not queued, so double clicks cannot
            // start two operations.
            if (busy || restarting) return;
            busy = true; status = L.T(progress); Render();
            try { await action(); }
            catch (OperationCanceledException) { status = L.T("Action cancelled."); }
            catch (Exception error) { status = L.T("Could not complete this step.") + " " + L.Message(error.Message); }
            finally { busy = false; Render(); if (closeRequested) Close(); }
        }

        private async void NextClicked(object sender, RoutedEventArgs e) {
            if (!Next.IsEnabled) return;
            switch (page) {
                // The format-target case is tested before the eligible-drive case, so a device
                // with both goes to erase review.
                case Page.Usb when UsbPicker.SelectedItem is DriveChoice choice && choice.Device.FormatTarget is { } target:
                    ReviewErase(choice, target);
                    break;
                case Page.Usb when UsbPicker.SelectedItem is DriveChoice choice && choice.Device.EligibleDrive is not null:
                    await RunAction("Downloading the ASUS BIOS and verifying the USB copy…", () => PrepareDrive(choice.Device, false));
                    break;
                case Page.Email:
                    await RunAction("Sending the BIOS instructions…", async () => {
                        // Captured before the await so MarkInstructions records the value in
                        // effect when sending started.
                        var language = L.Language;
                        await actions.Email(EmailAddress.Text.Trim(), package.Board, previousVersion, package.Version, BiosUpdateAttempt.CapsuleNameFor(package));
                        actions.MarkInstructions(package, previousVersion, false, language);
                        CompletionNote = "Your mail app accepted the instructions for sending."; closeRequested = true;
                    });
                    break;
                case Page.Instructions:
                    // ShowPage runs before RunAction because it clears status, which would
                    // otherwise erase the progress text.
                    ShowPage(Page.Restart);
                    await RunAction("Checking power and drive encryption…", async () => { await CheckRestart(); status = null; });
                    break;
                case Page.Restart when attempt is not null:
                    await RunAction("Waiting for Windows to approve the restart…", async () => {
                        requestingRestart = true; Render();
                        // On success restarting locks the window. If firmware setup cannot be
                        // opened, manual mode re-runs the preflight, which clears both checkboxes,
                        // so the user confirms again before "Restart now".
                        try { await actions.Restart(attempt.Id, !manualSetup, RecoveryReady.IsChecked == true); restarting = true; status = L.T("Restart requested. Keep the USB plugged in."); }
                        catch (BiosFirmwareSetupUnavailableException) {
                            manualSetup = true; await CheckRestart();
                            status = L.T("Review the manual entry keys above. Choose Restart now when ready.");
                        }
                        finally { requestingRestart = false; }
                    });
                    break;
            }
        }

        private async Task PrepareDrive(BiosUsbChoice drive, bool eraseApproved) {
            // On failure the window returns to the USB page with a fresh listing before
            // rethrowing; RunAction's catch then writes the error after ShowPage has cleared the
            // status, so the message survives.
            try { attempt = await actions.Prepare(package, drive, eraseApproved, closing.Token); }
            catch { await ResetDrivesAfterFailure(); throw; }
            CompletionNote = "The BIOS file on your USB has been verified."; closeRequested = true;
        }

        private void ReviewErase(DriveChoice choice, BiosUsbFormatTarget target) {
            eraseSelection = choice.Device;
            EraseDriveName.Text = choice.Name;
            EraseCapacity.Text = L.F("USB capacity: {0:N1} GB ({1:N0} bytes)", target.SizeBytes / 1_000_000_000.0, target.SizeBytes);
            // A non-empty layout fingerprint is what enables the disk identity, the partition list
            // and the whole-disk wording below.
            var hardwareKnown = target.LayoutFingerprint.Length > 0;
            EraseIdentity.Visibility = Visible(hardwareKnown);
            EraseIdentity.Text = hardwareKnown ? L.F("Device ID: {0}", target.DiskId) : "";
            ErasePartitions.Text = hardwareKnown ? PartitionList(choice.Device) : "";
            ErasePartitions.Visibility = Visible(ErasePartitions.Text.Length > 0);
            var planned = target.PlannedSizeBytes / 1_000_000_000.0;
            if (hardwareKnown) {
                EraseWarning.Text = target.OriginalPartitionCount > 0
                    ? L.F("This will permanently erase every file and all {0} partitions on this USB. Check the disk identity and capacity before continuing.", target.OriginalPartitionCount)
                    : L.T("Windows shows no partitions on this USB. DD Backup will initialize the entire disk. Check the disk identity and capacity before continuing.");
                PartitionPlan.Text = L.F("A new FAT32 partition of {0:N1} GB will be created.", planned);
                // A 32 GB partition with a 30 GB plan reports about 2.0 GB left unallocated.
                if (target.PartitionSize > target.PlannedSizeBytes)
                    PartitionPlan.Text += " " + L.F("About {0:N1} GB will remain unallocated.", (target.PartitionSize - target.PlannedSizeBytes) / 1_000_000_000.0);
            } else {
                EraseWarning.Text = L.T("Formatting will erase all files on this USB drive. Check its name, drive letter and capacity above before continuing.");
                // Example: size 64,000,000,000, offset 1,048,576 and a 32 GiB plan
                // (34,359,738,368) leave about 29.6 GB unallocated.
                PartitionPlan.Text = target.PlannedSizeBytes == target.PartitionSize
                    ? L.F("Windows will format the existing {0:N1} GB partition as FAT32.", planned)
                    : L.F("Windows will create one {0:N0} GiB FAT32 partition. About {1:N1} GB of this USB will remain unallocated.",
                        target.PlannedSizeBytes / 1_073_741_824.0, (target.SizeBytes - target.PartitionOffset - target.PlannedSizeBytes) / 1_000_000_000.0);
            }
            Erase.Content = L.T(hardwareKnown && target.OriginalPartitionCount == 0
                ? "Initialize this USB and prepare BIOS" : "Erase this USB and prepare BIOS");
            // Keyboard focus starts on Back, not on Erase.
            ShowPage(Page.EraseReview); Back.Focus();
        }

        /// <summary>
        /// True only for exactly letter, colon, backslash: "E:\" passes, while "E:" or a volume
        /// path fails.
        /// </summary>
        private static bool HasLetter(string? root) => root is { Length: 3 } && char.IsAsciiLetter(root[0])
            && root[1] == ':' && root[2] == '\\';
        /// <summary>
        /// One line per partition; blank fields such as a missing label or file system are dropped
        /// before joining with " · ".
        /// </summary>
        private static string PartitionList(BiosUsbChoice choice) => string.Join("\n",
            choice.OriginalPartitions.Select(partition => string.Join(" · ", new[] {
                L.F("Partition {0}", partition.PartitionNumber), partition.Label,
                HasLetter(partition.Root) ? partition.Root! : L.T("No drive letter"), partition.FileSystem,
                L.F("{0:N1} GB", partition.Size / 1_000_000_000.0) }.Where(value => !string.IsNullOrWhiteSpace(value)))));

        /// <summary>
        /// Listing errors are swallowed here so the preparation error is the one PrepareDrive
        /// rethrows.
        /// </summary>
        private async Task ResetDrivesAfterFailure() {
            eraseSelection = null; ShowPage(Page.Usb);
            try { await RefreshDrives(); } catch { UsbHint.Text = L.T("Plug in a USB drive, then choose Refresh drives."); }
        }

        private async void EraseClicked(object sender, RoutedEventArgs e) {
            // The pattern copies eraseSelection into selected, so clearing the field in finally
            // does not affect the running preparation.
            if (page != Page.EraseReview || !Erase.IsEnabled || eraseSelection is not { FormatTarget: not null } selected) return;
            await RunAction("Downloading the BIOS, preparing the USB and verifying the copy. Keep the USB plugged in…", async () => {
                // formatting disables closing and makes WindowClosing veto any close until
                // preparation ends.
                formatting = true; Render();
                try { await PrepareDrive(selected, true); }
                finally { formatting = false; eraseSelection = null; }
            });
        }
        private async void BackClicked(object sender, RoutedEventArgs e) {
            // From erase review the drive list is reloaded, since the reviewed drive may have
            // changed; from restart only the page changes.
            if (busy || restarting) return;
            if (page == Page.EraseReview) {
                eraseSelection = null; ShowPage(Page.Usb);
                await RunAction("Checking USB drives…", async () => { await RefreshDrives(); status = null; });
            } else if (page == Page.Restart) ShowPage(Page.Instructions);
        }
        private async void RefreshUsbClicked(object sender, RoutedEventArgs e) =>
            await RunAction("Checking USB drives…", async () => { await RefreshDrives(); status = null; });
        private async void RecheckClicked(object sender, RoutedEventArgs e) =>
            await RunAction("Checking power and drive encryption…", async () => { await CheckRestart(); status = null; });
        private void SelectionChanged(object sender, SelectionChangedEventArgs e) => Render();
        private void EmailChanged(object sender, TextChangedEventArgs e) => Render();
        private void ChoiceChanged(object sender, RoutedEventArgs e) => Render();
        /// <summary>
        /// Text is what the picker displays through DisplayMemberPath, Name heads the erase review,
        /// and Explanation becomes the selection hint.
        /// </summary>
        private sealed record DriveChoice(BiosUsbChoice Device, string Name, string Text, string Explanation);
        private sealed record UnavailableDrive(string Name, string Explanation);
        private void CloseClicked(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// A Windows session ending always lets the close through. During a restart request or
        /// formatting the close is refused outright; while busy it is vetoed for now, the token is
        /// cancelled and RunAction closes the window when the action finishes.
        /// </summary>
        private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e) {
            if (BiosWindowsRestart.SessionEnding) return;
            if (requestingRestart || formatting) { e.Cancel = true; return; }
            if (busy) { closeRequested = true; closing.Cancel(); e.Cancel = true; Render(); }
        }
        /// <summary>
        /// The token is disposed only after the window has closed, once no action can still read
        /// it.
        /// </summary>
        protected override void OnClosed(EventArgs e) { closing.Dispose(); base.OnClosed(e); }
        /// <summary>
        /// EraseReview is reached only through ReviewErase and Restart only from Instructions;
        /// neither can be the starting page.
        /// </summary>
        private enum Page { Usb, Email, Instructions, Restart, EraseReview }
}
