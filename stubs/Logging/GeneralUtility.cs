// Stand-in for the agent's utility class: only the member that src/Util/AgentLoggerConfig.cs reads.
using System;

namespace WelreRel.DotNetAgent.Util
{
    public static class GeneralUtility
    {
        public static string GetAppDomainName()
        {
            return AppDomain.CurrentDomain.FriendlyName;
        }
    }
}
