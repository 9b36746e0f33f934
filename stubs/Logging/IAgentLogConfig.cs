// Stand-in for the agent's logging settings interface, which the project implements in
// src/Util/AgentLogConfig.cs.
namespace WelreRel.DotNetAgent.BasicTypes.Logging
{
    public interface IAgentLogConfig
    {
        string LogLevel { get; set; }

        string LogDir { get; set; }

        bool EnableLogs { get; set; }
    }
}
