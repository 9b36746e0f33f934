/*
 * Defines the per-server result that each install task fills in and returns, along with its status
 * codes. RunBulkInstall stores Status and InstallTaskStatus in the hosts file as their integer
 * values.
 */
namespace BulkInstall.Util
{
    /// <summary>
    /// These numbers are what the hosts file holds, so changing them changes the meaning of entries
    /// already written.
    /// </summary>
    public enum InstallStatus
    {
        NotInstalled = -1,
        NotCopied = 0,
        CopyFailed = 1,
        Copied = 2,
        InstallFailed = 3,
        Installed = 4,
        AlreadyInstalled = 5
    }

    public enum InstallTaskStatus
    {
        NotStarted=0,
        Completed=1
    }

    public class ServerResultModel
    {
        public ServerResultModel(string serverName, InstallStatus status, string errorMessage,InstallTaskStatus installTaskStatus)
        {
            ServerName = serverName;
            Status = status;
            ErrorMessage = errorMessage;
            InstallTaskStatus = installTaskStatus;
        }

        public string ServerName
        {
            get;
            set;
        }
        
        public InstallStatus Status
        {
            get;
            set;
        }

        public InstallTaskStatus InstallTaskStatus
        {
            get;
            set;
        }
        public string ErrorMessage
        {
            get;
            set;
        }
    }
}
