using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.Tests;

public class FolderSelectionTests
{
    [Fact]
    public void SelectionCompilesToFiltersThatReloadToTheSameTree()
    {
        var root = Path.Combine(Path.GetTempPath(), "Src");
        string P(string relative) => Path.Combine(root, relative);
        var selection = new FolderSelection();
        Assert.True(selection.Set(root, true));
        Assert.True(selection.Set(P("Cache"), false));
        Assert.True(selection.Set(P("Cache/Keep"), true));
        Assert.False(selection.Set(P("Cache/Keep"), true));
        Assert.Equal((false, true), selection.State(P("Cache")));
        var patterns = selection.BackupExclusions();
        var filter = FolderSelection.BackupPathFilter(patterns);
        Assert.True(filter(P("Docs/a.txt")));
        Assert.False(filter(P("cache/b.bin")));
        Assert.True(filter(P("Cache/Keep/c.txt")));

        var reloaded = new FolderSelection();
        Assert.Equal(["*.iso"], reloaded.Load([root], [.. patterns, "*.iso"]));
        Assert.Equal(selection.IncludedPaths, reloaded.IncludedPaths, StringComparer.OrdinalIgnoreCase);
        Assert.Equal([P("Cache")], reloaded.ExcludedPaths, StringComparer.OrdinalIgnoreCase);
    }
}
