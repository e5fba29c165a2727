/*
 * Reads a few values from an MSI's Property table, and checks that the default WinGet pin
 * databases hold no pins before native servicing goes ahead. DemandNoPins resolves the local
 * application data folder and passes it to DemandKnownStores, which gets both candidate pin paths
 * from KnownStores and rejects any unpackaged state context other than defaultState. Each pin
 * database that exists then goes through DemandEmptyStore, which checks the file, its schema and
 * its version, and requires the pin table to be empty. Every failure is raised as an IOException,
 * so callers see one exception type for "do not proceed".
 */
using NI = System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using RENLAVO.Backup.DeviceMaintenance;
namespace RENLAVO.Backup.PackageUpdates;
/// <summary>
/// Pairs a file's identity (path, hash, publisher, scope) with an open stream on that file;
/// disposing the lease disposes that stream.
/// </summary>
internal sealed class NativeUpdaterLease:System.IDisposable{
 private readonly System.IO.FileStream stream;
 /// <summary>
 /// The lease takes ownership of the given stream, so the caller should not dispose it separately.
 /// </summary>
 internal NativeUpdaterLease(string path,string hash,string publisher,bool userScope,System.IO.FileStream stream){FileName=path;Sha256=hash;Publisher=publisher;UserScope=userScope;this.stream=stream;}
 internal string FileName{get;}
 /// <summary>
 /// Alias of FileName, so both properties always return the same string.
 /// </summary>
 internal string Path=>FileName;
 internal string Sha256{get;}
 internal string Publisher{get;}
 internal bool UserScope{get;}
 public void Dispose()=>stream.Dispose();
}
/// <summary>
/// Each msi.dll call below returns zero on success, and every nonzero status is turned into an
/// IOException.
/// </summary>
internal static class MsiPackageProperties
{
    /// Reads required ancillary MSI metadata without extracting, installing, or reconstructing content.
    internal static Dictionary<string,string> Read(string path)
    {
        // Passing zero as the persistence argument opens the database read-only; the handle is
        // closed in the outermost finally.
        if(MsiOpenDatabase(path,IntPtr.Zero,out var db)!=0)throw new System.IO.IOException("The MSI could not be opened for read-only inspection.");
        try{
            if(MsiDatabaseOpenView(db,"SELECT `Property`, `Value` FROM `Property`",out var view)!=0)throw new System.IO.IOException("The MSI property table is unavailable.");
            try{
                if(MsiViewExecute(view,0)!=0)throw new System.IO.IOException("The MSI properties could not be read.");
                var values=new Dictionary<string,string>(StringComparer.Ordinal);int rows=0;uint result;
                // Fetches rows until MsiViewFetch returns nonzero; each record handle is closed in
                // its own finally, even when reading it throws.
                while((result=MsiViewFetch(view,out var record))==0){
                    try{
                        // The row bound counts every property, not only the four that are kept, so
                        // a table with 1025 rows fails even if the wanted names come first.
                        if(++rows>1024)throw new System.IO.IOException("The MSI property count exceeded its limit.");
                        var name=Value(record,1);
                        // Only these four names are collected; Dictionary.Add throws if the same
                        // name appears twice.
                        if(name is "UpgradeCode" or "ProductName" or "Manufacturer" or "ProductVersion")values.Add(name,Value(record,2));
                    }finally{MsiCloseHandle(record);}
                }
                // Only status 259 is accepted as the end of the fetch loop; any other status means
                // the table was not read to its end.
                if(result!=259)throw new System.IO.IOException("The MSI property table could not be read completely.");
                return values;
            }finally{MsiCloseHandle(view);}
        }finally{MsiCloseHandle(db);}
    }
    /// <summary>
    /// Reads one record field as a string and makes at most two attempts.
    /// </summary>
    private static string Value(uint record,uint field)
    {
        // Starts with 256 characters; on return, length holds the field's actual length.
        var buffer=new System.Text.StringBuilder(256);int length=buffer.Capacity;uint result=MsiRecordGetString(record,field,buffer,ref length);
        // Example: a 300-character value makes the first call return 234 with length 300, so
        // capacity grows to 301 to leave room for the terminator and the call is repeated. A
        // reported length of 32768 or more skips the retry and ends in the throw below.
        if(result==234&&length<32768){buffer.EnsureCapacity(++length);result=MsiRecordGetString(record,field,buffer,ref length);}
        if(result!=0)throw new System.IO.IOException("An MSI property could not be read within its size limit.");
        return buffer.ToString();
    }
    [NI.DllImport("msi.dll",EntryPoint="MsiOpenDatabaseW",CharSet=NI.CharSet.Unicode)]private static extern uint MsiOpenDatabase(string path,IntPtr persistence,out uint database);
    [NI.DllImport("msi.dll",EntryPoint="MsiDatabaseOpenViewW",CharSet=NI.CharSet.Unicode)]private static extern uint MsiDatabaseOpenView(uint database,string query,out uint view);
    [NI.DllImport("msi.dll",EntryPoint="MsiViewExecute")]private static extern uint MsiViewExecute(uint view,uint record);
    [NI.DllImport("msi.dll",EntryPoint="MsiViewFetch")]private static extern uint MsiViewFetch(uint view,out uint record);
    [NI.DllImport("msi.dll",EntryPoint="MsiRecordGetStringW",CharSet=NI.CharSet.Unicode)]private static extern uint MsiRecordGetString(uint record,uint field,System.Text.StringBuilder value,ref int length);
    [NI.DllImport("msi.dll",EntryPoint="MsiCloseHandle")]private static extern uint MsiCloseHandle(uint handle);
}
/// Read-only WinGet pin state check required for direct official servicing.
internal static class NativeUpdatePinPolicy
{
    /// <summary>
    /// Size cap of 4 MiB for a pin database file; an empty file is rejected as well.
    /// </summary>
    internal const long MaximumDatabaseBytes=4*1024*1024;
    private const string PackagedState=@"Packages\Microsoft.DesktopAppInstaller_8wekyb3d8bbwe\LocalState";
    private const string UnpackagedState=@"Microsoft\WinGet\State";
    /// <summary>
    /// Both schema strings are written without whitespace and are compared uppercased against the
    /// normalized sqlite_master text.
    /// </summary>
    private const string MetadataSchema="CREATETABLE[metadata]([name]TEXTPRIMARYKEYNOTNULL,[value]TEXTNOTNULL)";
    private const string PinSchema="CREATETABLE[pin]([package_id]TEXTNOTNULL,[source_id]TEXTNOTNULL,[type]INT64NOTNULL,[version]TEXTNOTNULL)";
    internal static void DemandNoPins()=>DemandKnownStores(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    internal static string[] KnownStores(string localAppData)
    {
        // Rejects blank, relative and \\-prefixed (UNC) roots before any path is built from them.
        if(string.IsNullOrWhiteSpace(localAppData)||!System.IO.Path.IsPathFullyQualified(localAppData)||localAppData.StartsWith(@"\\",StringComparison.Ordinal))throw new System.IO.IOException("The default WinGet pin state location could not be verified.");
        // Returns exactly two paths: the packaged LocalState pinning.db first, then the unpackaged
        // defaultState pinning.db.
        return[System.IO.Path.GetFullPath(System.IO.Path.Combine(localAppData,PackagedState,"pinning.db")),System.IO.Path.GetFullPath(System.IO.Path.Combine(localAppData,UnpackagedState,"defaultState","pinning.db"))];
    }
    internal static void DemandKnownStores(string localAppData)
    {
        var stores=KnownStores(localAppData);var unpackagedRoot=System.IO.Path.GetFullPath(System.IO.Path.Combine(localAppData,UnpackagedState));DeviceBrokerProtocol.NoReparseAncestors(unpackagedRoot);
        if(Exists(unpackagedRoot)){
            if((System.IO.File.GetAttributes(unpackagedRoot)&System.IO.FileAttributes.Directory)==0)throw new System.IO.IOException("The WinGet state root is not a directory.");
            // Any subdirectory of the unpackaged root whose name is not defaultState
            // (case-insensitive), or a 17th entry, aborts the check.
            var profiles=0;foreach(var profile in System.IO.Directory.EnumerateDirectories(unpackagedRoot)){
                if(++profiles>16||!System.IO.Path.GetFileName(profile).Equals("defaultState",StringComparison.OrdinalIgnoreCase))throw new System.IO.IOException("Custom WinGet state contexts require manual review before native servicing.");
                DeviceBrokerProtocol.NoReparseAncestors(profile);
            }
        }
        int present=0;foreach(var store in stores){
            DeviceBrokerProtocol.NoReparseAncestors(store);
            // A store that does not exist is skipped, but an existing one must pass
            // DemandEmptyStore completely.
            if(!Exists(store))continue;DemandEmptyStore(store);present++;
        }
        // At least one of the two stores must exist and prove empty; finding none is treated as a
        // failure, not as "no pins".
        if(present==0)throw new System.IO.IOException("No readable default WinGet pin snapshot is available. Native servicing was deferred.");
    }
    /// <summary>
    /// Only not-found errors count as absent; other errors such as access denied propagate. A -wal,
    /// -shm or -journal file next to the database fails the check.
    /// </summary>
    private static bool Exists(string path){try{System.IO.File.GetAttributes(path);return true;}catch(System.IO.FileNotFoundException){return false;}catch(System.IO.DirectoryNotFoundException){return false;}}private static void DemandNoSidecars(string path){foreach(var sidecar in new[]{"-wal","-shm","-journal"})if(Exists(path+sidecar))throw new System.IO.IOException("The WinGet pin snapshot has active or unknown journal state. Native servicing was deferred.");}
    internal static void DemandEmptyStore(string path)
    {
        DeviceBrokerProtocol.NoReparseAncestors(path);
        DemandNoSidecars(path);
        if((System.IO.File.GetAttributes(path)&(System.IO.FileAttributes.Directory|System.IO.FileAttributes.ReparsePoint))!=0)throw new System.IO.IOException("The WinGet pin snapshot is not a regular file.");
        // FileShare.Read makes the open fail if another handle is writing to the file, and it
        // blocks new writers while this stream stays open through the reads below.
        using var file=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read);if(file.Length<=0||file.Length>MaximumDatabaseBytes)throw new System.IO.IOException("The WinGet pin snapshot exceeded its bounded size.");
        using var db=new ReadOnlyDatabase(path);
        // Ordering by name makes metadata row 0 and pin row 1; a third matching row exceeds the
        // row bound inside Rows.
        var master=db.Rows("SELECT name,sql,type FROM sqlite_master WHERE name IN ('metadata','pin') ORDER BY name",2,3);
        if(master.Count!=2||master[0][0]!="metadata"||master[1][0]!="pin"||master.Any(row=>row[2]!="table")||
           Normalize(master[0][1])!=MetadataSchema.ToUpperInvariant()||Normalize(master[1][1])!=PinSchema.ToUpperInvariant())throw new System.IO.IOException("The WinGet pin database schema is not the reviewed version1.0 layout.");
        // ORDER BY name puts majorVersion before minorVersion, and only the exact values "1" and
        // "0" are accepted.
        var version=db.Rows("SELECT name,value FROM metadata WHERE name IN ('majorVersion','minorVersion') ORDER BY name",2,2);
        if(version.Count!=2||version[0][0]!="majorVersion"||version[0][1]!="1"||version[1][0]!="minorVersion"||version[1][1]!="0")throw new System.IO.IOException("The WinGet pin database schema version is unavailable or unsupported.");
        // With a bound of one row and LIMIT 1, any single pin row either comes back or fails, so a
        // nonzero count means a pin exists.
        if(db.Rows("SELECT package_id,source_id,type,version FROM pin LIMIT 1",1,4).Count!=0)throw new System.IO.IOException("A WinGet pin is present. Latest-channel native servicing will not override saved pins.");
        // Repeating the ancestor and sidecar checks after reading means state that appeared during
        // inspection still fails the call.
        DeviceBrokerProtocol.NoReparseAncestors(path);DemandNoSidecars(path);
    }
    /// <summary>
    /// Removes all whitespace and uppercases the text, so "CREATE TABLE [pin] (" becomes
    /// "CREATETABLE[PIN](". The regex timeout caps matching at 50 ms.
    /// </summary>
    private static string Normalize(string sql)=>Regex.Replace(sql,@"\s+","",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50)).ToUpperInvariant();
    /// <summary>
    /// A connection that lasts for one DemandEmptyStore call and shares a single 250 ms budget,
    /// counted from construction, across all its queries.
    /// </summary>
    private sealed class ReadOnlyDatabase:IDisposable
    {
        private readonly Sqlite.Progress progress;
        private readonly Stopwatch watch=Stopwatch.StartNew();
        private IntPtr database;
        internal ReadOnlyDatabase(string path)
        {
            // SQLite calls this every 100 virtual-machine steps; returning 1 after 250 ms
            // interrupts the running statement, which makes Step return a code other than Row or
            // Done.
            progress=_=>watch.Elapsed>TimeSpan.FromMilliseconds(250)?1:0;
            // sqlite3_open_v2 can return a handle even when it fails, so Dispose closes it before
            // the throw.
            if(Sqlite.Open(path,out database,0x50001,IntPtr.Zero)!=0){Dispose();throw new System.IO.IOException("The existing WinGet pin database is locked or unreadable.");}
            // A zero busy timeout makes a locked database fail at once instead of waiting. If any
            // of these setup calls throws, the handle is closed before the exception is rethrown.
            try{Sqlite.BusyTimeout(database,0);Sqlite.Limit(database,0,16384);Sqlite.Limit(database,1,4096);Sqlite.Limit(database,2,16);Sqlite.Limit(database,7,0);Sqlite.ProgressHandler(database,100,progress,IntPtr.Zero);}
            catch{Dispose();throw;}
        }
        internal List<string[]> Rows(string sql,int maximumRows,int columns)
        {
            // Refuses to start a new query once the shared budget is spent, even though the
            // progress handler only interrupts statements that are running.
            if(watch.Elapsed>TimeSpan.FromMilliseconds(250))throw new System.IO.IOException("The WinGet pin snapshot exceeded its inspection budget.");var rc=Sqlite.Prepare(database,sql,-1,out var statement,IntPtr.Zero);
            // A successful prepare can still give a null statement, for example for empty SQL, so
            // that case is also treated as failure.
            if(rc!=0||statement==IntPtr.Zero){if(statement!=IntPtr.Zero)Sqlite.Finalize(statement);throw new System.IO.IOException("The WinGet pin snapshot query could not be prepared.");}
            try{
                if(Sqlite.ColumnCount(statement)!=columns)throw new System.IO.IOException("The WinGet pin snapshot query shape changed.");var result=new List<string[]>();while((rc=Sqlite.Step(statement))==Sqlite.Row){
                    if(result.Count>=maximumRows)throw new System.IO.IOException("The WinGet pin snapshot exceeded its row bound.");var row=new string[columns];
                    for(int i=0;i<columns;i++){
                        // NULL values and values over 2048 bytes are rejected before conversion,
                        // so every cell comes back as a non-null string.
                        if(Sqlite.ColumnType(statement,i)==Sqlite.Null||Sqlite.ColumnBytes(statement,i)>2048)throw new System.IO.IOException("The WinGet pin snapshot has unexpected values.");
                        row[i]=NI.Marshal.PtrToStringUTF8(Sqlite.ColumnText(statement,i))??throw new System.IO.IOException("The WinGet pin snapshot text is unavailable.");
                    }
                    result.Add(row);
                }
                // Anything other than Done, including an interrupt from the progress handler,
                // fails the whole query instead of returning partial rows.
                if(rc!=Sqlite.Done)throw new System.IO.IOException("The WinGet pin snapshot is locked, corrupt or interrupted.");return result;
            }finally{Sqlite.Finalize(statement);}
        }
        /// <summary>
        /// KeepAlive keeps the progress delegate reachable until the connection is closed, because
        /// native code still holds a pointer to it until then.
        /// </summary>
        public void Dispose(){if(database!=IntPtr.Zero){Sqlite.Close(database);database=IntPtr.Zero;}GC.KeepAlive(progress);}
    }
    /// <summary>
    /// Calls into the system winsqlite3.dll, loaded only from System32.
    /// </summary>
    private static class Sqlite
    {
        /// <summary>
        /// Match SQLite's SQLITE_ROW and SQLITE_DONE step results and its SQLITE_NULL column type.
        /// </summary>
        internal const int Row=100,Done=101,Null=5;
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_open_v2",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int Open([NI.MarshalAs(NI.UnmanagedType.LPUTF8Str)]string path,out IntPtr database,int flags,IntPtr vfs);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_close",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int Close(IntPtr database);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_busy_timeout",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int BusyTimeout(IntPtr database,int milliseconds);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_limit",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int Limit(IntPtr database,int id,int value);
        [NI.UnmanagedFunctionPointer(NI.CallingConvention.Cdecl)]internal delegate int Progress(IntPtr argument);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_progress_handler",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern void ProgressHandler(IntPtr database,int operations,Progress callback,IntPtr argument);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_prepare_v2",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int Prepare(IntPtr database,[NI.MarshalAs(NI.UnmanagedType.LPUTF8Str)]string sql,int bytes,out IntPtr statement,IntPtr tail);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_step",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int Step(IntPtr statement);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_finalize",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int Finalize(IntPtr statement);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_column_count",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int ColumnCount(IntPtr statement);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_column_type",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int ColumnType(IntPtr statement,int column);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_column_bytes",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern int ColumnBytes(IntPtr statement,int column);
        [NI.DefaultDllImportSearchPaths(NI.DllImportSearchPath.System32)][NI.DllImport("winsqlite3.dll",EntryPoint="sqlite3_column_text",CallingConvention=NI.CallingConvention.Cdecl)]internal static extern IntPtr ColumnText(IntPtr statement,int column);
    }
}
