/*
 * Runs the restore page of the main window. It shows notices about the active backup's catalog and
 * repository state, handles search, paging and folder navigation, and keeps the checked catalog
 * entries that decide what gets restored. Every check change goes through ToggleRestoreEntry,
 * which edits checkedRestoreEntries and then calls RefreshRestoreChecks. That method re-evaluates
 * each loaded tree checkbox and grid row, then UpdateRestoreSelection refreshes the summary and
 * the restore button. The folder tree is built lazily: each node keeps a RestoreTreeBranch in its
 * Tag and loads its children on first expansion.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RENLAVO.Backup.Core;
using Microsoft.Win32;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace RENLAVO.Backup.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks the notice for the active job, composing it from the cache state, the repository
    /// health and whether a catalog exists; an unknown job id hides the notice.
    /// </summary>
    private void UpdateRestoreNotice()
    {
        if (!restoreJobs.TryGetValue(restoreJobId ?? "", out var active))
        {
            ShowRestoreFeedback("",false);
            return;
        }
        string? message;
        // When searching across all backups, the per-job health message is skipped and only
        // backups without a catalog are named, because the search cannot cover them; with jobs A
        // (catalog) and B (none) the text ends with "B.".
        if (restoreQuery.Length>0 && RestoreAllBackups.IsChecked==true)
        {
            var missing=restoreJobs.Values.Where(item=>item.Catalog is null).Select(item=>item.Job.Name).ToArray();
            ShowRestoreFeedback(missing.Length==0 ? "" : L.F(
                "Search excludes backups without a local catalog: {0}.",string.Join(", ",missing)),false);
            return;
        }
        // A cache read error outranks repository health, and Available health with no cache error
        // leaves the message empty at this point.
        message=active.CacheError ? L.T("The saved file catalog could not be read.")
            : active.Repository.Health!=RestoreRepositoryHealth.Available ? L.T(active.Repository.Message) : "";
        // Offline with a saved catalog puts the offline sentence in front of the repository
        // message.
        if (active.Repository.Health==RestoreRepositoryHealth.Offline && active.Catalog is not null)
            message=$"{L.T("Browsing the saved catalog offline.")} {message}";
        // Trim drops the leading space left when the message was still empty.
        if (active.Catalog is null && !active.CacheError)
            message=$"{message} {L.T("The catalog is built automatically when the backup is available.")}".Trim();
        // Only cache errors and Unavailable health get the error colour; Attention and Offline use
        // the neutral background.
        ShowRestoreFeedback(message,active.CacheError || active.Repository.Health==RestoreRepositoryHealth.Unavailable);
    }
    /// <summary>
    /// Uses a warm tint for errors and a neutral one otherwise, and collapses the notice when the
    /// message is empty, so passing an empty message is how callers hide it.
    /// </summary>
    private void ShowRestoreFeedback(string message, bool error)
    {
        RestoreNoticeText.Text=message;
        RestoreNotice.Background=new SolidColorBrush(error
            ? Color.FromRgb(255,240,232)
            : Color.FromRgb(241,244,248));
        RestoreNotice.Visibility=string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Cuts at the last slash: "/docs/a.txt" gives "/docs", while "/docs" (index 0) and a path with
    /// no slash (index -1) both give "/".
    /// </summary>
    private static string ParentFolder(string path)
    {
        var index=path.LastIndexOf('/');
        return index<=0 ? "/" : path[..index];
    }
    /// <summary>
    /// Opens the restore page at the root of the backup belonging to the clicked job button.
    /// </summary>
    private async void Versions_Click(object sender, RoutedEventArgs e)
    {
        var job=ButtonJob(sender);
        Navigate("Restore");
        await SelectRestoreFolderAsync(job,"/");
    }
    private async void RestoreSearch_Click(object sender, RoutedEventArgs e) => await SearchRestoreAsync();

    private async void RestoreSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key!=Key.Enter) return;
        // Marks Enter as handled so the key is not processed further after it starts the search.
        e.Handled=true;
        await SearchRestoreAsync();
    }

    /// <summary>Changing the search text returns to folder browsing.</summary>
    private async void RestoreSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // Acts only while search results are shown and the trimmed text differs from the query
        // that produced them; clearing the query and offset returns to the first page of the
        // current folder, so extra trailing spaces do not leave the search.
        if (restoreQuery.Length==0 || restoreQuery==SearchText.Text.Trim()) return;
        restoreQuery="";
        restoreOffset=0;
        await LoadRestoreRowsAsync();
    }

    private async void RestoreSearchScope_Click(object sender, RoutedEventArgs e)
    {
        // Changing the scope re-runs the search only when there is search text.
        if (SearchText.Text.Trim().Length>0) await SearchRestoreAsync();
    }

    private async void RestoreReturn_Click(object sender, RoutedEventArgs e)
    {
        if (restoreJobId is not null) await OpenRestoreFolderAsync(restoreJobId,restoreFolder);
    }

    private async void RestorePrevious_Click(object sender, RoutedEventArgs e)
    {
        // Clamped at zero, so Previous on the first page reloads page zero.
        restoreOffset=Math.Max(0,restoreOffset-RestorePageSize);
        await LoadRestoreRowsAsync();
    }

    private async void RestoreNext_Click(object sender, RoutedEventArgs e)
    {
        restoreOffset+=RestorePageSize;
        await LoadRestoreRowsAsync();
    }

    private async void RestoreFile_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked element to its grid row; clicks outside a row that holds a
        // RestoreVersionRow are ignored.
        if (e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(FilesGrid,source) is not DataGridRow { Item: RestoreVersionRow row }) return;
        // Only folder entries open on double-click; files and rows without an entry do nothing.
        if (row.Entry is { IsFolder: true })
            await SelectRestoreFolderAsync(row.Entry.JobId,row.Entry.Path);
    }

    /// <summary><c>true</c>: a copy from the same job and capture. Selections are never shared between captures.</summary>
    private static bool SameCapture(RestoreCatalogEntry left, RestoreCatalogEntry right)
        => left.JobId==right.JobId && left.SnapshotId==right.SnapshotId;

    /// <summary><c>true</c>: the same path in the same capture.</summary>
    private static bool SameRestoreEntry(RestoreCatalogEntry left, RestoreCatalogEntry right)
        => SameCapture(left,right) && left.Path==right.Path;

    /// <summary><c>true</c>: a real subfolder. Never matches the parent folder itself.</summary>
    private static bool BelowFolder(string folder, string path)
    {
        if (path==folder) return false;
        // Adding the slash keeps "/docs" from matching "/docs2/x", and the root uses "/" alone so
        // every other absolute path lies below it; the comparison is ordinal, so it is
        // case-sensitive.
        return path.StartsWith(folder=="/" ? "/" : folder+"/",StringComparison.Ordinal);
    }

    /// <summary><c>true</c>: the entry lies inside a folder selected from the same capture.</summary>
    private bool IsInherited(RestoreCatalogEntry item)
        => checkedRestoreEntries.Any(selected=>selected.IsFolder && SameCapture(selected,item) && BelowFolder(selected.Path,item.Path));

    /// <summary>The tree marks a folder partly checked for selections from any capture of the job; the list only for the same capture.</summary>
    private bool? RestoreCheckState(RestoreCatalogEntry item, bool tree)
    {
        // An exact match from the same capture, or a checked ancestor folder from that capture,
        // counts as fully checked.
        if (checkedRestoreEntries.Any(entry=>SameRestoreEntry(entry,item)) || IsInherited(item)) return true;
        // Only folders can be partly checked, and only by a checked entry from the same job below
        // them. The tree accepts any capture and also counts the same path checked in another
        // capture. With "/docs/a" checked from capture 2, the tree node "/docs" showing capture 1
        // is partly checked, while the list row for capture 1 is unchecked.
        return item.IsFolder && checkedRestoreEntries.Any(entry=>item.JobId==entry.JobId &&
            (tree || SameCapture(entry,item)) &&
            (BelowFolder(item.Path,entry.Path) || (tree && entry.Path==item.Path)))
                ? null
                : false;
    }

    /// <summary>Selecting a folder drops the selections it already covers.</summary>
    private void ToggleRestoreEntry(RestoreCatalogEntry item, bool tree)
    {
        // An entry covered by a checked parent cannot be toggled on its own; the parent must be
        // unchecked instead.
        if (IsInherited(item)) return;
        // Only a fully checked entry is removed; a partly checked or unchecked one is added, so
        // clicking a partly checked folder checks it.
        if (RestoreCheckState(item,tree)==true)
            checkedRestoreEntries.RemoveAll(entry=>SameRestoreEntry(entry,item));
        else
        {
            // Drops same-capture entries the folder now covers, so each path is restored once and
            // unchecking the folder later leaves nothing below it still checked; selections from
            // other captures remain.
            if (item.IsFolder) checkedRestoreEntries.RemoveAll(entry=>SameCapture(entry,item) && BelowFolder(item.Path,entry.Path));
            checkedRestoreEntries.Add(item);
        }
        RefreshRestoreChecks();
    }

    /// <summary>Keeps the tree checkbox aligned with the resulting selection without requesting catalog rows.</summary>
    private void SetRestoreTreeCheck(RestoreTreeBranch branch)
    {
        if (branch.Check is not { } checkBox) return;
        var entry=branch.Entry;
        // Disabled when there is no local catalog entry or when a checked parent already covers
        // the entry.
        checkBox.IsEnabled=entry is not null && !IsInherited(entry);
        checkBox.IsChecked=entry is not null ? RestoreCheckState(entry,true) : false;
        ToolTipPolicy.SetHelpText(checkBox,entry is null
            ? L.T("No local catalog is available yet.")
            : IsInherited(entry)
                ? L.T("Included in the selected parent folder.")
                : L.F("Select the copy saved on {0}.",entry.Captured.ToLocalTime().ToString("g")));
    }

    /// <summary>The left tree can cover descendants that are not loaded.</summary>
    private void RefreshRestoreChecks()
    {
        // Only loaded branches are walked; nodes created later get their state when their header
        // is built.
        foreach (var branch in LoadedRestoreBranches(FolderTree)) SetRestoreTreeCheck(branch);
        foreach (var row in FilesGrid.Items.OfType<RestoreVersionRow>())
        {
            row.Checked=RestoreCheckState(row.Entry,false);
            row.CanCheck=!IsInherited(row.Entry);
        }
        // Re-renders the grid so the updated row values appear.
        FilesGrid.Items.Refresh();
        UpdateRestoreSelection();
    }

    /// <summary>Checked selections outrank the single selected row.</summary>
    private IReadOnlyList<RestoreCatalogEntry> RestoreSelection()
    {
        // Returns a copy, so later edits to the checked list do not change a selection already
        // handed out.
        if (checkedRestoreEntries.Count>0) return [.. checkedRestoreEntries];
        return FilesGrid.SelectedItem is RestoreVersionRow row ? [row.Entry] : [];
    }

    private void RestoreRowCheck_Click(object sender, RoutedEventArgs e)
    {
        e.Handled=true;
        if (sender is CheckBox checkBox
            && checkBox.DataContext is RestoreVersionRow row)
            ToggleRestoreEntry(row.Entry,false);
    }

    private void RestoreClear_Click(object sender, RoutedEventArgs e)
    {
        checkedRestoreEntries.Clear();
        // Clearing the grid selection too leaves RestoreSelection empty, which hides the
        // destination panel.
        FilesGrid.SelectedItem=null;
        RefreshRestoreChecks();
    }

    private void RestoreFile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRestoreSelection();
    }

    private void UpdateRestoreSelection()
    {
        // Returns while the window is still initializing or before the destination panel exists.
        if (!IsInitialized || RestoreDestination is null) return;
        var selection=RestoreSelection();
        RestoreDestination.Visibility=selection.Count>0 ? Visibility.Visible : Visibility.Collapsed;
        RestoreClear.Visibility=checkedRestoreEntries.Count>0 ? Visibility.Visible : Visibility.Collapsed;
        if (selection.Count==0) {RestoreAction.IsEnabled=false; return;}

        // Finds the first job in the selection that is missing or cannot restore; it is null only
        // when every selected job can restore.
        var active=selection.Select(entry=>restoreJobs.GetValueOrDefault(entry.JobId))
            .FirstOrDefault(job=>job is null || !job.Repository.CanRestore);
        var unavailable=selection.Any(entry=>!restoreJobs.ContainsKey(entry.JobId));
        var first=selection[0];
        // A single selection shows its path, or the job name for the root, plus the capture time;
        // larger selections show a count.
        var summary=selection.Count==1
            ? $"{L.F("Restore: {0}",first.Path=="/" ? first.JobName : first.Path)}  ·  {first.Captured.ToLocalTime():g}"
            : L.F("{0} selections",selection.Count);
        // More than one distinct job and capture pair means several backup dates, which the
        // summary warns are restored into separate folders.
        if (selection.Select(item=>(item.JobId,item.SnapshotId)).Distinct().Skip(1).Any())
            summary+=$"  ·  {L.T("Each backup date is restored into a separate folder.")}";
        if (active is not null) summary+=$"  ·  {active.Job.Name} — {L.T(active.Repository.Message)}";
        SelectedFileLabel.Text=summary;
        ToolTipPolicy.SetHelpText(SelectedFileLabel,summary);
        // Restore is allowed only when nothing is busy, every job is known and restorable, and no
        // update or shutdown is pending.
        RestoreAction.IsEnabled=!uiBusy && !unavailable && active is null
            && !engine.UpdatePending && !engine.ShutdownPending;
    }

    private void RestoreParent_Click(object sender, RoutedEventArgs e)
    {
        var folder=new OpenFolderDialog{Title=L.T("Choose the restore destination")};
        if (folder.ShowDialog(this)==true)
            RestoreTarget.Text=Path.Combine(folder.FolderName,$"RENLAVO Restore {DateTime.Now:yyyy-MM-dd HHmmss}");
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var selected=RestoreSelection();
        // Guards against running with nothing selected or while the action is disabled.
        if (selected.Count==0 || !RestoreAction.IsEnabled) return;
        var target=RestoreTarget.Text.Trim();
        if (target.Length==0)
        {
            ShowRestoreFeedback(L.T("Choose the restore destination"),true);
            RestoreTarget.Focus();
            return;
        }
        // The selection and target are captured before the await, so changes made while the
        // restore runs do not alter it.
        await Execute(()=>RestoreAndRefreshAsync(selected,target),"Restoring and verifying…");
        // Re-evaluates the restore button once the operation returns.
        UpdateRestoreSelection();
    }

    /// <summary>
    /// Offline and any other unlisted health fall back to grey.
    /// </summary>
    private static Color HealthColor(RestoreRepositoryHealth health) => health switch
    {
        RestoreRepositoryHealth.Available=>Color.FromRgb(38,128,88),
        RestoreRepositoryHealth.Attention=>Color.FromRgb(174,125,10),
        RestoreRepositoryHealth.Unavailable=>Color.FromRgb(188,56,43),
        _=>Color.FromRgb(121,131,144)
    };

    /// <summary>
    /// Unavailable is labelled as an error, while the fallback case, which includes Offline, is
    /// labelled as unavailable.
    /// </summary>
    private static string HealthLabel(RestoreRepositoryHealth health) => health switch
    {
        RestoreRepositoryHealth.Available=>L.T("Available"),
        RestoreRepositoryHealth.Attention=>L.T("Needs attention"),
        RestoreRepositoryHealth.Unavailable=>L.T("Error"),
        _=>L.T("Unavailable")
    };
    /// <summary>
    /// The branch must be in Tag before the header is built, because SetRestoreNodeHeader reads it;
    /// restoreJobs[jobId] throws for an unknown job.
    /// </summary>
    private TreeViewItem MakeRestoreNode(string jobId, string path, RestoreCatalogEntry? entry)
    {
        var node=new TreeViewItem { Padding=new Thickness(2,1,3,1) };
        ResetRestoreBranch(node,new RestoreTreeBranch(jobId,path,entry));
        node.Expanded+=RestoreBranch_Expanded;
        SetRestoreNodeHeader(node,restoreJobs[jobId]);
        return node;
    }
    /// <summary>Resets the node to an unloaded branch.</summary>
    private static void ResetRestoreBranch(TreeViewItem node, RestoreTreeBranch branch)
    {
        // A new branch replaces any loading state kept on the old one, and clearing the items
        // discards loaded children so the next expansion loads them again.
        node.Tag=branch;
        node.IsExpanded=false;
        node.Items.Clear();
        // A placeholder shows the expander; descendants are created only after expansion.
        if (branch.Entry is not null) node.Items.Add(new TreeViewItem { Header="…", IsEnabled=false });
    }
    /// <summary>
    /// Builds the root node ("/") with the job icon, name, health and destination, and other nodes
    /// with a folder icon and the entry name.
    /// </summary>
    private void SetRestoreNodeHeader(TreeViewItem node, RestoreLibraryJob job)
    {
        var branch=(RestoreTreeBranch)node.Tag;
        var showFolder=branch.Path=="/";
        var panel=new StackPanel { Orientation=Orientation.Horizontal,Margin=new(0,showFolder ? 5 : 2,0,showFolder ? 5 : 2) };
        var choice=new FolderSelectionCheckBox { VerticalAlignment=VerticalAlignment.Center,Margin=new(1,0,7,0) };
        // Keeping the checkbox on the branch lets SetRestoreTreeCheck update it later without
        // rebuilding the header.
        branch.Check=choice;
        // Handled stops the click from also acting on the tree item, and a branch without a
        // catalog entry ignores the click.
        choice.Click+=((_,eventArgs)=>{eventArgs.Handled=true;if(branch.Entry is {} e)
            ToggleRestoreEntry(e,true);});
        // Non-root nodes are expected to carry an entry, because the name is read from it here.
        var name=showFolder ? job.Job.Name : branch.Entry!.Name;
        AutomationProperties.SetName(choice,name);
        panel.Children.Add(choice);
        if (showFolder)
        {
            var health=job.Repository.Health;
            panel.Children.Add(new System.Windows.Controls.Image {
                Width=30,Height=34,Source=JobIcons.Get(DestinationIcons.Effective(job.Job),HealthColor(health)),
                VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,9,0)});
            var labels=new StackPanel { VerticalAlignment=VerticalAlignment.Center };
            labels.Children.Add(new TextBlock { Text=name,FontWeight=FontWeights.SemiBold,FontSize=13.5,
                MaxWidth=220,TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.NoWrap });
            // A blank drive label falls back to the label of the job's effective destination icon;
            // First throws if no choice has that id.
            var destination=string.IsNullOrWhiteSpace(job.Job.Destination.DriveLabel)
                ? L.T(JobIcons.Choices.First(item=>item.Id==DestinationIcons.Effective(job.Job)).Label)
                : job.Job.Destination.DriveLabel;
            labels.Children.Add(new TextBlock { Text=$"{HealthLabel(health)}  ·  {destination}",Foreground=new SolidColorBrush(HealthColor(health)),
                FontSize=11,Margin=new(0,1,0,0),MaxWidth=220,TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.NoWrap });
            panel.Children.Add(labels);
            ToolTipPolicy.SetHelpText(node,$"{name}{Environment.NewLine}{L.T(job.Repository.Message)}");
        }
        else
        {
            var folder=new System.Windows.Shapes.Path
                { Data=Geometry.Parse("M1,4 L8,4 11,7 23,7 23,21 1,21 Z"),Fill=new SolidColorBrush(Color.FromRgb(242,196,82)),
                  Stroke=new SolidColorBrush(Color.FromRgb(181,132,31)),StrokeThickness=1,Stretch=Stretch.Uniform,
                  Width=17,Height=15,Margin=new(0,0,7,0),VerticalAlignment=VerticalAlignment.Center };
            panel.Children.Add(folder);
            panel.Children.Add(new TextBlock { Text=name,FontSize=13,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.NoWrap });
            ToolTipPolicy.SetHelpText(node,branch.Path);
        }
        node.Header=panel;
        AutomationProperties.SetName(node,name);
        // The check state is applied after the header exists, so newly created nodes match the
        // current selection.
        SetRestoreTreeCheck(branch);
    }
    private async void RestoreBranch_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles up from child nodes; load only the branch that raised it.
        if (sender is TreeViewItem node && ReferenceEquals(sender,e.OriginalSource))
            await LoadRestoreChildrenAsync(node);
    }
    /// <summary>Loads the children of a branch once, or the next page on request.</summary>
    private Task LoadRestoreChildrenAsync(TreeViewItem node, bool nextPage = false)
    {
        var branch=(RestoreTreeBranch)node.Tag;
        // A load in progress is shared so rows are not appended twice.
        if (branch.Pending is not null)
            return branch.Pending;
        // Returns at once for a branch that has already started loading, unless the next page is
        // requested, or for one with no catalog entry.
        if ((branch.Started && !nextPage) || branch.Entry is null) return Task.CompletedTask;
        var load=ReadRestoreChildrenAsync(node,branch);
        // Only an unfinished load is stored as pending, so a load that completed synchronously is
        // not kept.
        if (!load.IsCompleted) branch.Pending=load;
        return load;
    }
}
