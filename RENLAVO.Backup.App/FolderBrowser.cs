using System.IO;
using System.Windows;
using System.Windows.Controls;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

/// <summary>
/// Folder tree with tick boxes: ticked folders are the backup roots, folders unticked below a root are
/// excluded. Opened on one drive (<see cref="OpenDrive"/>) it picks a single folder instead.
/// </summary>
public sealed class FolderBrowser : UserControl
{
    private readonly TreeView tree = new() { BorderThickness = new Thickness(0) };
    private readonly TextBlock empty = new() { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
    private readonly FolderSelection selection = new();
    private bool chooser;
    public event Action? SelectionEdited;
    public event Action<string>? FolderChosen;
    public bool ReadOnly { get; set; }
    public IReadOnlyList<string> SelectedPaths => selection.Roots;
    public IReadOnlyList<string> IncludedPaths => selection.IncludedPaths;
    public IReadOnlyList<string> ExcludedPaths => selection.ExcludedPaths;
    public string[] ExclusionPatterns => selection.BackupExclusions();

    public FolderBrowser()
    {
        // In chooser mode, selecting a node picks that folder.
        tree.SelectedItemChanged += (_, e) => { if (e.NewValue is TreeViewItem { Tag: string path }) FolderChosen?.Invoke(path); };
        Content = new Grid { Children = { tree, empty } };
        RefreshLanguage();
    }

    private bool Covered(string path) => selection.State(path).Included;

    public void OpenDrives(IEnumerable<(string Location, string Label)> drives)
    {
        chooser = false;
        tree.Items.Clear();
        foreach (var (location, label) in drives) tree.Items.Add(Node(location, label));
        RefreshLanguage();
    }

    public void OpenDrive(string location)
    {
        chooser = true;
        tree.Items.Clear();
        var node = Node(location, location);
        tree.Items.Add(node);
        node.IsExpanded = true;
        RefreshLanguage();
    }

    private TreeViewItem Node(string path, string label)
    {
        // Tick boxes are hidden in chooser mode, where a single folder is picked by selection.
        var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Visibility = chooser ? Visibility.Collapsed : Visibility.Visible };
        var node = new TreeViewItem { Tag = path, Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { check, new TextBlock { Text = label } } } };
        check.Click += (_, _) =>
        {
            // The click has already toggled the box, so redrawing from the selection undoes it.
            if (ReadOnly) { RefreshChecks(); return; }
            if (Covered(path)) RemovePath(path); else AddPath(path);
        };
        // A disabled placeholder with a null Tag makes the node expandable before its folders are
        // read.
        node.Items.Add(new TreeViewItem { Header = "…", IsEnabled = false });
        node.Expanded += (_, e) =>
        {
            // Expanded bubbles up from child nodes, so only this node's own first expansion, still
            // holding just the placeholder, loads folders.
            if (!ReferenceEquals(e.OriginalSource, node) || node.Items.Count != 1 || node.Items[0] is not TreeViewItem { Tag: null }) return;
            node.Items.Clear();
            try
            {
                // Hidden, system and reparse-point folders are skipped, so junctions are never
                // followed.
                foreach (var folder in new DirectoryInfo(path).EnumerateDirectories()
                             .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                             .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                    node.Items.Add(Node(folder.FullName, folder.Name));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            // New child nodes take their tick state from the selection.
            RefreshChecks();
        };
        return node;
    }

    public void AddPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths) selection.Set(path, true);
        Edited();
    }

    public void AddPath(string path) => AddPaths([path]);

    public void RemovePath(string path)
    {
        selection.Set(path, false);
        Edited();
    }

    /// <summary>Shows a saved selection; returns the exclusions the tree cannot show.</summary>
    public string[] LoadSelection(IEnumerable<string> paths, IEnumerable<string> excludes)
    {
        var rest = selection.Load(paths, [.. excludes]);
        RefreshChecks();
        return rest;
    }

    public void RefreshLanguage()
    {
        empty.Text = L.T("No drives are available.");
        empty.Visibility = tree.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshChecks();
    }

    private void Edited()
    {
        RefreshChecks();
        SelectionEdited?.Invoke();
    }

    private void RefreshChecks()
    {
        void Walk(ItemsControl parent)
        {
            foreach (var node in parent.Items.OfType<TreeViewItem>().Where(n => n.Tag is string))
            {
                var path = (string)node.Tag;
                var check = (CheckBox)((StackPanel)node.Header).Children[0];
                var (included, mixed) = selection.State(path);
                // A partly excluded folder shows the indeterminate state.
                check.IsChecked = mixed ? null : included;
                check.IsEnabled = !ReadOnly;
                Walk(node);
            }
        }
        Walk(tree);
    }
}
