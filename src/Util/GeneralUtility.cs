/*
 * Holds the command-line keys, file names and paths the program shares, plus the two remote steps
 * each server goes through: copying a file to its ADMIN$ share and starting the MSI install there
 * through WMI. Both steps record their outcome in the ServerResultModel passed in, setting Status
 * and ErrorMessage instead of throwing, so callers read the model afterwards. The install looks
 * for the MSI on the share under APMINSIGHT_DOTNETAGENT_MSI, which is the name the copy of
 * AgentMSIPath produces.
 */
using System;
using System.Management;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util;

namespace BulkInstall.Util
{
    public class GeneralUtility
    {
        public const string APMINSIGHT_DOTNETAGENT_MSI = @"apminsight-dotnetagent.msi";
        public const string APMINSIGHT_TEMP_PATH = @"C:\Windows\Temp\Evsavo";
        public const string APMINSIGHT_CONF = @"apminsight.conf";
        public const string APPFILTER_CONF = @"appfilter.conf";
        public const string ALL = @"all";
        public const string APMHOSTS_JSON = @"apmhostlist.json";
        /// <summary>
        /// These keys are lower case because ParseArguments lower-cases each argument key before
        /// comparing it with them. Main also uses PWD to keep password arguments out of the log.
        /// </summary>
        public const string HOST = "/host";
        public const string DOMAIN = "/domain";
        public const string USER = "/user";
        public const string PWD = "/pwd";
        public const string LICENSEKEY = "/license.key";
        public const string APPFILTERPATH = "/appfilterpath";
        public const string APMCONFPATH = "/apmconfpath";
        public const string TEMP_DIR = "%Temp%";
        public const string DOTNETAGENT = "DotNetAgent";

        /// <summary>
        /// Returns CommonApplicationData\DotNetAgent and creates that folder on the way, so callers
        /// get a path that exists.
        /// </summary>
        public static string GetDotNetAgentPath()

        {

            string dotNetAgentPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            if (!string.IsNullOrEmpty(dotNetAgentPath))

            {

                dotNetAgentPath = Path.Combine(dotNetAgentPath, DOTNETAGENT);

            }



            if (!Directory.Exists(dotNetAgentPath))

            {

                Directory.CreateDirectory(dotNetAgentPath);

            }



            return dotNetAgentPath;

        }
        
        /// <summary>
        /// The folder of the running executable; the hosts JSON lives next to it.
        /// </summary>
        public static string AppPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
        }
        
        public static string GetAgentLogsPath()

        {

            string logDirPath = GetDotNetAgentPath();



            if (!string.IsNullOrEmpty(logDirPath))

            {

                logDirPath = Path.Combine(logDirPath, "AgentLogs");

            }



            if (!Directory.Exists(logDirPath))

            {

                Directory.CreateDirectory(logDirPath);

            }



            return logDirPath;

        }
        
        /// <summary>
        /// Same folder as GetDotNetAgentPath, but this property does not create it.
        /// </summary>
        public static string AgentDataPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DOTNETAGENT);
            }
        }

        public static string APMInsightConfPath
        {
            get
            {
                return Path.Combine(AgentDataPath, APMINSIGHT_CONF);
            }
        }

        public static string AppFilterConfPath
        {
            get
            {
                return Path.Combine(AgentDataPath, APPFILTER_CONF);
            }
        }

        /// <summary>
        /// The MSI is taken from the common application data folder itself, not from its
        /// DotNetAgent subfolder.
        /// </summary>
        public static string AgentMSIPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), APMINSIGHT_DOTNETAGENT_MSI);
            }
        }

        /// <summary>
        /// This file is both input and output: InstallAgentInAllServers reads server entries from
        /// it, and UpdateFile writes them back with results.
        /// </summary>
        public static string APMHostsPath
        {
            get
            {
                return Path.Combine(AppPath, APMHOSTS_JSON);
            }
        }

        /// <summary>
        /// The file keeps its own name on the remote side: copying C:\x\my.conf to srv01 targets
        /// \\srv01\ADMIN$\my.conf and overwrites any file already there. Copied is set only after
        /// File.Copy returns inside the open connection. Any exception, including a failed logon in
        /// RemoteComputerLogon, sets CopyFailed with its message.
        /// </summary>
        public static void CopyFileToRemoteMachine(ServerResultModel serverResultModel, string domainName, string username, string password, string localfilepath)
        {
            try
            {
                string remoteFilePath = string.Format(@"\\{0}\ADMIN$\{1}", serverResultModel.ServerName, Path.GetFileName(localfilepath));
                using (new RemoteComputerLogon(serverResultModel.ServerName, domainName, username, password))
                {
                    File.Copy(localfilepath, remoteFilePath, true);
                    serverResultModel.Status = InstallStatus.Copied;
                }
            }
            catch(Exception ex)
            {
                serverResultModel.Status = InstallStatus.CopyFailed;
                serverResultModel.ErrorMessage = ex.Message;
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }
        
        public static void InstallAgentinRemoteMachine(ServerResultModel serverResultModel, string domainname, string username, string password,string arguments)
        {
            // This path lines up with where CopyFileToRemoteMachine put the MSI, because both use
            // APMINSIGHT_DOTNETAGENT_MSI as the file name.
            var remoteFilePath = string.Format(@"\\{0}\ADMIN$\{1}", serverResultModel.ServerName, APMINSIGHT_DOTNETAGENT_MSI);
            try
            {
                ConnectionOptions conOption = new ConnectionOptions();
                // Unlike RemoteComputerLogon, a null domain here leaves the user name unqualified
                // instead of prefixing the computer name.
                if (domainname != null)
                {
                    conOption.Username = string.Format(@"{0}\{1}", domainname, username);
                }
                else
                {
                    conOption.Username = username;
                }

                conOption.Password = password;
                conOption.Authentication = AuthenticationLevel.Packet;
                
                ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\ROOT\CIMV2", serverResultModel.ServerName),conOption);
                scope.Connect();

                // Win32_Product.Install runs the MSI on the remote machine from PackageLocation,
                // with Options as the property string and AllUsers set to true.
                ManagementPath path = new ManagementPath("Win32_Product");
                ManagementClass classInstance = new ManagementClass(scope, path, null);
                ManagementBaseObject inParams = classInstance.GetMethodParameters("Install");
                inParams["AllUsers"] = true;
                inParams["Options"] = arguments;
                inParams["PackageLocation"] = remoteFilePath;
                AgentLogger.Instance.Log.DebugFormat("Install invoke initiated {0}",scope.Path.Path);
                ManagementBaseObject outParams = classInstance.InvokeMethod("Install", inParams, null);
                AgentLogger.Instance.Log.Debug("Install invoke completed.");
                var returnValue = outParams["ReturnValue"].ToString();
                int returnCode = 0;
                // A return of zero means Installed; any other code sets InstallFailed with its
                // message. A ReturnValue that does not parse leaves Status at Copied.
                if (int.TryParse(returnValue, out returnCode))
                {
                    if (returnCode != 0)
                    {
                        serverResultModel.Status = InstallStatus.InstallFailed;
                        serverResultModel.ErrorMessage = Get_ErrorMessage(returnCode);
                    }
                    else
                    {
                        serverResultModel.Status = InstallStatus.Installed;
                    }
                }
                classInstance.Dispose();
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
                serverResultModel.Status = InstallStatus.InstallFailed;
                serverResultModel.ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Returns an empty string for -1. Otherwise it returns the system message for the code
        /// followed by its number; for example, code 5 gives that text followed by "( Error Code :
        /// 5)".
        /// </summary>
        public static string Get_ErrorMessage(int errorCode)
        {
            string Message = "";
            try
            {
                if (errorCode != -1)
                {
                    Message = new Win32Exception(errorCode).Message;

                    Message = Message + "( Error Code : " + errorCode + ")";
                }
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            return Message;
        }
    }
}
