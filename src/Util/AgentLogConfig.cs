/*
 * Supplies the logging setup that Main passes to the logger bootstrapper: logging enabled, DEBUG
 * level and an empty log directory, all assigned in the constructor from the constants below.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Util;

namespace BulkInstall.Util
{
    public class AgentLogConfig : IAgentLogConfig
    {
        public AgentLogConfig()
        {
            this.Initialize();
        }

        private void Initialize()
        {
            EnableLogs = ENABLE_LOGS_DV;
            LogLevel = LOG_LEVEL_DV;
            LogDir = LOG_DIR_DV;
        }

        public const bool ENABLE_LOGS_DV = true;

        public const string LOG_LEVEL_DV = "DEBUG";

        public const string LOG_DIR_DV = @"";

        public string LogLevel
        {
            get;
            set;
        }


        public string LogDir
        {
            get;
            set;
        }

        public bool EnableLogs
        {
            get;
            set;
        }

    }
}
