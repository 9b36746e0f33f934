/*
 * Provides the logger configuration Main passes to the bootstrapper, holding the log folder path
 * and the application name. The Instance getter creates the object on first use. Building it also
 * creates the DotNetAgent\AgentLogs folder under common application data if that folder does not
 * exist.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util;

namespace BulkInstall.Util
{
    public class AgentLoggerConfig : ILoggerConfig
    {
        private static AgentLoggerConfig instance;

        public static AgentLoggerConfig Instance

        {

            get

            {

                if (instance == null)

                {

                    instance = new AgentLoggerConfig();

                }

                return instance;

            }

        }

        public AgentLoggerConfig()

        {

           LogDefaultPath = GeneralUtility.GetAgentLogsPath();

            ApplicationName = WelreRel.DotNetAgent.Util.GeneralUtility.GetAppDomainName();

        }

        public string LogDefaultPath
        {

            get;

            private set;

        }



        public string ApplicationName
        {

            get;

            private set;

        }

    }
}
