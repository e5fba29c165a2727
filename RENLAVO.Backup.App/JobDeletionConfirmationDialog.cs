/*
 * Two deletion dialogs. The choice dialog records whether backup data should be deleted. The
 * confirmation dialog enables its button only when the typed text exactly matches the plan's job
 * name and, if data is being deleted, the loss checkbox is ticked. Text changes and checkbox
 * toggles call Update to refresh the button state. Complete checks the same condition again before
 * passing a true result to the base dialog.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public sealed class JobDeletionConfirmationDialog : FormDialog
{
    private readonly JobDeletionPlan plan;
    internal TextBox TypedName { get; }
    internal CheckBox Acknowledgement { get; }
    internal Button Confirm { get; }

    public string ConfirmationName => TypedName.Text;
    public bool DataLossAcknowledged => Acknowledgement.IsChecked == true;

    public JobDeletionConfirmationDialog(JobDeletionPlan plan)
        : base("Confirm job deletion")
    {
        this.plan = plan;
        Fields.Children.Add(new TextBlock { Text = plan.JobName, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        Fields.Children.Add(new TextBlock { Text = plan.Destination, Margin = new Thickness(0, 8, 0, 14), TextWrapping = TextWrapping.Wrap });
        Note(plan.DeleteBackupData
            ? "This deletes the job and every backup version in its repository. DD Backup cannot undo this action."
            : "This removes the job and its schedule. Existing backup data is retained.");
        Note("Type the job name exactly to confirm:");
        TypedName = new TextBox { Margin = new Thickness(0, 6, 0, 12), MaxLength = 200 };
        Fields.Children.Add(TypedName);
        AutomationProperties.SetName(TypedName, L.T("Job name confirmation"));
        var acknowledgementText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Localize.Bind(acknowledgementText, TextBlock.TextProperty, "I understand that all backup versions for this job will be deleted.");
        Acknowledgement = new CheckBox
        {
            Content = acknowledgementText,
            Margin = new Thickness(0, 8, 0, 12),
            Visibility = plan.DeleteBackupData ? Visibility.Visible : Visibility.Collapsed
        };
        Fields.Children.Add(Acknowledgement);
        // The button starts disabled because the name box starts empty. It is enabled only after
        // Update runs from a text or checkbox event.
        Confirm = new Button { Background = new SolidColorBrush(Color.FromRgb(173, 48, 38)), Foreground = Brushes.White, IsEnabled = false, MinHeight = 34 };
        Localize.Bind(Confirm, ContentControl.ContentProperty, plan.DeleteBackupData ? "Delete job and backup data" : "Remove job; keep backup files");
        Confirm.Click += (_, _) => Complete(true);
        Actions.Children.Add(Confirm);
        TypedName.TextChanged += (_, _) => Update();
        Acknowledgement.Checked += (_, _) => Update();
        Acknowledgement.Unchecked += (_, _) => Update();
    }

    /// <summary>
    /// The comparison is exact and case-sensitive. For example, if the job is named "Nightly",
    /// typing "nightly" keeps the button disabled.
    /// </summary>
    private void Update() => Confirm.IsEnabled = TypedName.Text == plan.JobName && (!plan.DeleteBackupData || DataLossAcknowledged);
    /// <summary>
    /// Any call with true is downgraded to false unless the same condition as Update holds. A call
    /// with false always stays false.
    /// </summary>
    public override void Complete(bool result) => base.Complete(result && TypedName.Text == plan.JobName && (!plan.DeleteBackupData || DataLossAcknowledged));
}

public sealed class JobDeletionChoiceDialog : FormDialog
{
    /// <summary>
    /// This defaults to false, so only the delete button leaves it true.
    /// </summary>
    public bool DeleteBackupData { get; private set; }

    public JobDeletionChoiceDialog(BackupJob job) : base("Delete job")
    {
        Fields.Children.Add(new TextBlock { Text = job.Name, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        Note("Choose whether the backup versions are kept. The next step asks you to confirm.");
        ActionButton("Remove job; keep backup files", () => Complete(true), true, true);
        // The flag is set before Complete, so it is already true when the result is reported.
        ActionButton("Delete job and backup data", () => { DeleteBackupData = true; Complete(true); }, false, true);
    }
}
