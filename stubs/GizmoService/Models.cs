// Stand-in for the host's web API models (Gizmo.Web.Api.Models) that the plug-in reads or builds.
namespace Gizmo.Web.Api.Models
{
    public enum EntityEventType { Add = 0, Modify = 1, Delete = 2 }

    public enum PurchaseOptionType { And = 0, Or = 1 }

    public sealed class UserUsageTimeLevelModel
    {
        public int? ActivationOrder { get; set; }
        public int? UsableMinutes { get; set; }
    }

    public sealed class UserModel
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public bool IsGuest { get; set; }
        public string Username { get; set; } = "";
        public bool IsDeleted { get; set; }
        public bool IsDisabled { get; set; }
        public DateTime RegistrationDate { get; set; }
    }

    public sealed class FileSystemOpenModel
    {
        public required string Path { get; set; }
        public FileMode Mode { get; set; } = FileMode.Open;
        public FileShare Share { get; set; } = FileShare.Read;
    }

    public sealed class SystemProcessCreateModel
    {
        public string FileName { get; set; } = "";
        public string? Arguments { get; set; }
        public string? WorkingDirectory { get; set; }
        public bool CreateNoWindow { get; set; }
        public bool ShellExecute { get; set; }
        public bool WaitForExit { get; set; }
        /// <summary>Seconds to wait when <see cref="WaitForExit"/> is set.</summary>
        public int WaitTimeout { get; set; }
    }

    public sealed class SystemProcessCreateResultModel
    {
        public int ProcessId { get; set; }
        /// <summary>Null while the process still runs after the wait.</summary>
        public int? ExitCode { get; set; }
    }

    public sealed class SystemProcessModuleModel
    {
        public string? FileName { get; set; }
    }

    public sealed class TerminateProcessParameters
    {
        public bool Tree { get; init; }
    }
}
