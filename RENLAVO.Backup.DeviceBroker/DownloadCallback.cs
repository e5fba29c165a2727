using System.Runtime.InteropServices;

namespace RENLAVO.Backup.DeviceBroker;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class SearchCompleted : ISearchCompleted
{
    public int Invoke(object job, object args) => 0;
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class DownloadCompleted : IDownloadCompleted
{
    public int Invoke(object job, object args) => 0;
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class DownloadProgressChanged : IDownloadProgressChanged
{
    public int Invoke(object job, object args) => 0;
}
