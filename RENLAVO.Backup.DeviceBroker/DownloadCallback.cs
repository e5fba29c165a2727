/*
 * Three stateless COM-visible callbacks, each implementing one interface with an Invoke that
 * ignores its arguments and returns 0; ClassInterfaceType.None exposes them to COM only through
 * those interfaces.
 */
using System.Runtime.InteropServices;

namespace RENLAVO.Backup.DeviceBroker;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class SearchCompleted : ISearchCompletedCallback
{
    public int Invoke(object job, object args) => 0;
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class DownloadCompleted : IDownloadCompletedCallback
{
    public int Invoke(object job, object args) => 0;
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class DownloadProgressChanged : IDownloadProgressChangedCallback
{
    public int Invoke(object job, object args) => 0;
}
