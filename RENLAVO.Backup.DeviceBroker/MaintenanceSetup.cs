using System.Security.Principal;
using Microsoft.Win32;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.DeviceBroker;

// --install <sid>, started elevated by the app's MaintenanceAdministratorSetup: copies the broker and the package
// worker to the protected program directory, enrols the account and registers the broker's on-demand SYSTEM task.
internal static class MaintenanceSetup
{
    internal static int Install(string sid)
    {
        // Names the step reached, for the failure record.
        var stage = "identity";
        try
        {
            var owner = new SecurityIdentifier(sid);
            using (var identity = WindowsIdentity.GetCurrent())
                if (!owner.IsAccountSid() || !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("An administrator must enrol a user account.");
            stage = "directories";
            // The program folder keeps Program Files' protection, which lets the app read and start the helpers there;
            // the data folder is closed to everyone but SYSTEM and Administrators.
            ProtectedMaintenanceFiles.DemandProtected(Directory.CreateDirectory(DeviceBrokerProtocol.ProgramDirectory).FullName, true);
            Directory.CreateDirectory(Path.GetDirectoryName(DeviceBrokerProtocol.DataDirectory)!);
            ProtectedMaintenanceFiles.CreateJobDirectory(DeviceBrokerProtocol.DataDirectory);
            stage = "stop-broker";
            dynamic scheduler = BiosRestartHost.Scheduler();
            // The running broker is stopped first so its files can be replaced. A missing folder
            // means nothing is running.
            try { scheduler.GetFolder(DeviceBrokerProtocol.TaskFolder).GetTask(DeviceBrokerProtocol.TaskName).Stop(0); }
            catch (Exception e) when (TaskProtection.IsMissingFolder(e)) { }
            stage = "copy";
            // Each helper starts with its .dll, .deps.json, .runtimeconfig.json and libraries beside it: the broker from the
            // app's DeviceUpdates\ folder (this one), the package worker from PackageUpdates\ beside it.
            foreach (var (helper, program) in new[] { (AppContext.BaseDirectory, DeviceBrokerProtocol.BrokerFileName),
                (Path.Combine(AppContext.BaseDirectory, "..", "PackageUpdates"), DeviceBrokerProtocol.PackageWorkerFileName) })
            {
                if (!File.Exists(Path.Combine(helper, program)))
                    throw new FileNotFoundException("A maintenance program is missing beside the app.", program);
                // Every file beside each helper is copied over any older copy, and each copy is
                // checked in place.
                foreach (var file in Directory.EnumerateFiles(helper))
                {
                    var installed = Path.Combine(DeviceBrokerProtocol.ProgramDirectory, Path.GetFileName(file));
                    File.Copy(file, installed, true);
                    ProtectedMaintenanceFiles.DemandProtected(installed, false);
                }
            }
            stage = "enrol";
            // Enrolment comes before the task, because the broker reads OwnerSid when it starts
            // and refuses to run without it.
            using (var key = Registry.LocalMachine.CreateSubKey(DeviceBrokerProtocol.RegistryPath))
                key.SetValue("OwnerSid", owner.Value, RegistryValueKind.String);
            stage = "task";
            dynamic folder;
            try { folder = scheduler.GetFolder(DeviceBrokerProtocol.TaskFolder); }
            catch (Exception e) when (TaskProtection.IsMissingFolder(e))
            { folder = scheduler.GetFolder("\\").CreateFolder(DeviceBrokerProtocol.TaskFolder, TaskProtection.Descriptor(owner.Value)); }
            dynamic definition = scheduler.NewTask(0);
            definition.RegistrationInfo.Description = "Runs RENLAVO Backup maintenance for the enrolled account on request.";
            definition.Principal.UserId = "S-1-5-18"; definition.Principal.LogonType = 5; // LOCAL_SYSTEM task
            definition.Settings.Hidden = true;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            dynamic action = definition.Actions.Create(0);
            action.Path = Path.Combine(DeviceBrokerProtocol.ProgramDirectory, DeviceBrokerProtocol.BrokerFileName);
            action.WorkingDirectory = DeviceBrokerProtocol.ProgramDirectory;
            dynamic registered = folder.RegisterTaskDefinition(DeviceBrokerProtocol.TaskName, definition,
                TaskProtection.RegistrationFlags, "S-1-5-18", null, 5, TaskProtection.Descriptor(owner.Value));
            // The descriptor Windows reports is checked after registering.
            TaskProtection.Validate((string)registered.GetSecurityDescriptor(7));
            return 0;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure except out-of-memory is recorded with its stage and gives exit code 1.
            SetupDiagnostics.TryRecordFailure(stage, error);
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
