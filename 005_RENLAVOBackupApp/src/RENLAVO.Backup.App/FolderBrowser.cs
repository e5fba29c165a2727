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
    private readonly List<string> roots = [];
    private readonly List<string> excluded = [];
    private bool chooser;
    public event Action? SelectionEdited;
    public event Action<string>? FolderChosen;
    public bool ReadOnly { get; set; }
    public IReadOnlyList<string> SelectedPaths => roots;
    public IReadOnlyList<string> IncludedPaths => [.. roots];
    public IReadOnlyList<string> ExcludedPaths => [.. excluded];
    public string[] ExclusionPatterns => [.. excluded];

    public FolderBrowser()
    {
        tree.SelectedItemChanged += (_, e) => { if (e.NewValue is TreeViewItem { Tag: string path }) FolderChosen?.Invoke(path); };
        Content = new Grid { Children = { tree, empty } };
        RefreshLanguage();
    }

    private static bool Below(string parent, string path) =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    private static bool Same(string a, string b) => string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);
    private bool Covered(string path) => roots.Any(root => Same(root, path) || Below(root, path))
        && !excluded.Any(folder => Same(folder, path) || Below(folder, path));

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
        var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Visibility = chooser ? Visibility.Collapsed : Visibility.Visible };
        var node = new TreeViewItem { Tag = path, Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { check, new TextBlock { Text = label } } } };
        check.Click += (_, _) =>
        {
            if (ReadOnly) { RefreshChecks(); return; }
            if (Covered(path)) RemovePath(path); else AddPath(path);
        };
        node.Items.Add(new TreeViewItem { Header = "…", IsEnabled = false });
        node.Expanded += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, node) || node.Items.Count != 1 || node.Items[0] is not TreeViewItem { Tag: null }) return;
            node.Items.Clear();
            try
            {
                foreach (var folder in new DirectoryInfo(path).EnumerateDirectories()
                             .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                             .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                    node.Items.Add(Node(folder.FullName, folder.Name));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            RefreshChecks();
        };
        return node;
    }

    public void AddPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths) Include(Path.GetFullPath(path));
        Edited();
    }

    public void AddPath(string path) => AddPaths([path]);

    private void Include(string path)
    {
        excluded.RemoveAll(folder => Same(folder, path) || Below(path, folder));
        if (Covered(path)) return;
        roots.RemoveAll(root => Below(path, root));
        excluded.RemoveAll(folder => Below(path, folder));
        roots.Add(path);
    }

    public void RemovePath(string path)
    {
        if (roots.FirstOrDefault(root => Same(root, path)) is { } root)
        {
            roots.Remove(root);
            excluded.RemoveAll(folder => Below(root, folder) && !roots.Any(other => Below(other, folder)));
        }
        else if (Covered(path))
        {
            excluded.RemoveAll(folder => Below(path, folder));
            excluded.Add(path);
        }
        else excluded.RemoveAll(folder => Same(folder, path));
        Edited();
    }

    /// <summary>Shows a saved selection; returns the exclusions the tree cannot show.</summary>
    public string[] LoadSelection(IEnumerable<string> paths, IEnumerable<string> excludes)
    {
        roots.Clear();
        excluded.Clear();
        roots.AddRange(paths);
        var rest = new List<string>();
        foreach (var pattern in excludes)
            if (Path.IsPathFullyQualified(pattern) && pattern.IndexOfAny(['*', '?', '[']) < 0 && roots.Any(root => Below(root, pattern))) excluded.Add(pattern);
            else rest.Add(pattern);
        RefreshChecks();
        return [.. rest];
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
                check.IsChecked = Covered(path) ? excluded.Any(folder => Below(path, folder)) ? null : true
                    : roots.Any(root => Below(path, root)) ? null : false;
                check.IsEnabled = !ReadOnly;
                Walk(node);
            }
        }
        Walk(tree);
    }
}
