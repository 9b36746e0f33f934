// Stand-in for the agent's logger: hands the work to log4net. Until AgentLoggerBootStrapper
// configures it, log4net's unconfigured default drops every event.
using log4net;

namespace WelreRel.DotNetAgent.Logging
{
    public class AgentLogger
    {
        private static readonly AgentLogger instance = new AgentLogger();

        public static AgentLogger Instance
        {
            get { return instance; }
        }

        public ILog Log { get; } = LogManager.GetLogger(typeof(AgentLogger));
    }
}
