// Stand-in for the agent's logger set-up: configures log4net from the project's two configs, one
// file <LogDir, else LogDefaultPath>/<ApplicationName>.log, appended to, at the level LogLevel.
using System.IO;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace WelreRel.DotNetAgent.Logging
{
    public static class AgentLoggerBootStrapper
    {
        public static void ConfigureLogger(AgentLogger logger, ILoggerConfig loggerConfig, IAgentLogConfig logConfig)
        {
            var repository = (Hierarchy)logger.Log.Logger.Repository;
            if (!logConfig.EnableLogs)
            {
                repository.Threshold = Level.Off;
                return;
            }
            string logDir = string.IsNullOrEmpty(logConfig.LogDir) ? loggerConfig.LogDefaultPath : logConfig.LogDir;
            var layout = new PatternLayout("%date [%thread] %-5level - %message%newline");
            layout.ActivateOptions();
            var appender = new FileAppender
            {
                File = Path.Combine(logDir, loggerConfig.ApplicationName + ".log"),
                AppendToFile = true,
                Layout = layout
            };
            appender.ActivateOptions();
            repository.Root.Level = repository.LevelMap[logConfig.LogLevel] ?? Level.Debug;
            BasicConfigurator.Configure(repository, appender);
        }
    }
}
