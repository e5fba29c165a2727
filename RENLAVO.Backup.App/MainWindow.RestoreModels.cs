/*
 * Holds the record and node types the main window uses for its restore view. A RestoreVersionRow
 * wraps one catalog entry and formats its kind, size, local capture time and origin for display,
 * while Checked and CanCheck stay settable by the window. A RestoreTreeBranch ties a job id and
 * path to an entry and carries settable loading state plus its check box.
 */
using System.Threading.Tasks;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.App;

public partial class MainWindow
{
    private sealed record RestoreLibraryJob(RestoreRepositoryInfo Repository, RestoreCatalogInfo Catalog, RestoreCatalogEntry Root, bool CacheError)
    {
        internal BackupJob Job => Repository.Job;
    }

    private sealed class RestoreVersionRow
    {
        private readonly RestoreCatalogEntry _entry;

        public RestoreVersionRow(RestoreCatalogEntry entry, bool? isChecked, bool canCheck)
        {
            _entry = entry;
            Checked = isChecked;
            CanCheck = canCheck;
        }

        public RestoreCatalogEntry Entry => _entry;
        public string Name => _entry.Name;
        public string Kind => L.T(_entry.IsFolder ? "Folder" : "File");
        /// <summary>
        /// Folders have no size of their own here and show a dash.
        /// </summary>
        public string Size => _entry.IsFolder ? "—" : Bytes(_entry.Size);
        public string Time => _entry.Captured.ToLocalTime().ToString("g");
        public string Origin => _entry.JobName + "  ·  " + ParentFolder(_entry.Path);
        /// <summary>
        /// Nullable, so a row can carry a third, partial check state.
        /// </summary>
        public bool? Checked { get; set; }
        public bool CanCheck { get; set; }
    }

    private sealed class RestoreTreeBranch
    {
        public RestoreTreeBranch(string jobId, string path, RestoreCatalogEntry entry)
        {
            JobId = jobId;
            Path = path;
            Entry = entry;
        }

        public string JobId { get; }
        public string Path { get; }
        public RestoreCatalogEntry Entry { get; }
        public int Loaded { get; set; }
        public bool Started { get; set; }
        public Task? Pending { get; set; }
        public FolderSelectionCheckBox? Check { get; set; }
    }

    private sealed record Choice(string Code, string Name);
}
