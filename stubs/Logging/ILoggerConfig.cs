// Stand-in for the agent's logger location interface, which the project implements in
// src/Util/AgentLoggerConfig.cs.
namespace WelreRel.DotNetAgent.Logging
{
    public interface ILoggerConfig
    {
        string LogDefaultPath { get; }

        string ApplicationName { get; }
    }
}
