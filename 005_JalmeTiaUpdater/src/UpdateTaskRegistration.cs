/*
 * Builds a Task Scheduler definition through late-bound COM that runs the helper with "--apply" as
 * LocalSystem at highest run level, then registers it in the root folder under UpdateTask.Name,
 * replacing any task of that name.
 */
using System.Runtime.Versioning;
using JalmeTia.Core.Update;

namespace JalmeTia.Updater;

/// Registers the task that finishes the in-app update.
[SupportedOSPlatform("windows")]
internal static class UpdateTaskRegistration
{
    /// <summary>
    /// Task Scheduler COM enumeration values, passed as integers because the service is bound
    /// dynamically.
    /// </summary>
    private const int TaskCreateOrUpdate = 6;
    private const int TaskLogonServiceAccount = 5;
    private const int TaskRunLevelHighest = 1;
    private const int TaskInstancesIgnoreNew = 2;
    private const int TaskActionExec = 0;
    private const string LocalSystem = "S-1-5-18";

    public static void Register(string helper)
    {
        // The ProgID lookup and instance creation each throw separately, so the message shows
        // which step failed.
        dynamic service = Activator.CreateInstance(
                Type.GetTypeFromProgID("Schedule.Service")
                ?? throw new InvalidOperationException("Task Scheduler is not available on this computer."))
            ?? throw new InvalidOperationException("Task Scheduler could not be reached.");
        // NewTask and GetFolder require this connection to the local scheduler.
        service.Connect();

        var definition = service.NewTask(0);
        definition.RegistrationInfo.Description =
            "Installs a Fabrikam-Mall-Manager update when the register asks, after checking it is a " +
            "genuine Fabrikam release newer than the one installed. Runs nothing else.";
        definition.RegistrationInfo.Author = "Fabrikam Ltd";
        definition.Principal.UserId = LocalSystem;
        definition.Principal.LogonType = TaskLogonServiceAccount;
        definition.Principal.RunLevel = TaskRunLevelHighest;
        definition.Settings.Enabled = true;
        definition.Settings.AllowDemandStart = true;
        definition.Settings.StartWhenAvailable = true;
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        // ISO 8601 duration: the scheduler stops a run after ten minutes.
        definition.Settings.ExecutionTimeLimit = "PT10M";
        // A start request while an instance runs is dropped, not queued.
        definition.Settings.MultipleInstances = TaskInstancesIgnoreNew;

        var action = definition.Actions.Create(TaskActionExec);
        action.Path = helper;
        action.Arguments = "--apply";
        action.WorkingDirectory = Path.GetDirectoryName(helper);

        var folder = service.GetFolder("\\");
        // The SDDL grants SYSTEM and Administrators full access and authenticated users read and
        // execute, so they can start the task.
        folder.RegisterTaskDefinition(
            UpdateTask.Name,
            definition,
            TaskCreateOrUpdate,
            LocalSystem,
            null,
            TaskLogonServiceAccount,
            "D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)");
    }
}
