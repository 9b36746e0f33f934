/*
 * Installs the agent MSI on many Windows servers at once, reading server names from a JSON hosts
 * file and writing each server's outcome back into it. Main configures logging, parses /key=value
 * arguments into static fields, then starts a background loop that rewrites the hosts file every 5
 * seconds. Unless /host was given, each server gets its own thread-pool task that copies the MSI
 * and optional config files to the server and then installs it. A continuation on each task copies
 * the result into the shared serverMap entry and flushes the file. UpdateFile is called from the
 * loop, the continuations and Main's finally block, all serialized on lockObj.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using BulkInstall.Util;
using WelreRel.DotNetAgent.Logging;
using System.Diagnostics;
using JSONAdaptor;


namespace BulkInstall
{
    class Program
    {
        private static List<string> fileList = new List<string>();
        /// <summary>
        /// These fields are set only by ParseArguments from /key=value arguments. The install tasks
        /// then read them without locks, which works because the tasks start only after parsing has
        /// finished.
        /// </summary>
        private static string adUserName=string.Empty;
        private static string adPassword = string.Empty;
        private static string licenseKey = string.Empty;
        private static string appFilterFilePath = string.Empty;
        private static string apmConfFilePath = string.Empty;
        private static string adDomain = string.Empty;
        private static string hostName = string.Empty;
        /// <summary>
        /// Keyed by server name from the hosts file, each value is that server's JSON object as a
        /// Hashtable. The continuations in RunBulkInstall add status, installtaskstatus and mesg to
        /// it before UpdateFile serializes the whole map back to the same file.
        /// </summary>
        private static ConcurrentDictionary<string, Hashtable> serverMap = new ConcurrentDictionary<string, Hashtable>();
        /// <summary>
        /// Serializes UpdateFile, which runs from the background loop, from every install
        /// continuation and from the finally block in Main, with the continuations' writes to the
        /// entries it serializes.
        /// </summary>
        private static object lockObj = new object();

        public static string HostName
        {
            get { return hostName; }
        }

        public static string ADUserName
        {
            get { return adUserName; }
        }

        public static string ADPassword
        {
            get { return adPassword; }
        }

        /// <summary>
        /// If parsing fails, Main returns after a 2 s pause, but the finally block still calls
        /// UpdateFile, which writes nothing because serverMap is still empty at that point.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, AgentLoggerConfig.Instance, new AgentLogConfig());
                AgentLogger.Instance.Log.Info("BulkInstall Started..");
                AgentLogger.Instance.Log.Debug("Command line arguments");
                foreach (var arg in args)
                {
                    // Any argument containing /pwd, in any letter case, is kept out of this log
                    // line, so the password value is not written here.
                    if (arg.IndexOf(GeneralUtility.PWD, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        AgentLogger.Instance.Log.InfoFormat("{0}", arg);
                    }
                }
                if (!ParseArguments(args))
                {
                    AgentLogger.Instance.Log.Debug("Invalid arguments passed.");
                    Thread.Sleep(2000);
                    return;
                }
                Initialize();
                // The loop is started before installation, so the hosts file is rewritten every 5
                // s while servers finish; the task is never awaited.
                Task.Factory.StartNew(() => { UpdateServerList();});

                // When a /host value is given, no installation runs and the process goes straight
                // to the finally block.
                if (string.IsNullOrEmpty(HostName))
                {
                    InstallAgentInAllServers(adUserName, adPassword);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            finally
            {
                AgentLogger.Instance.Log.DebugFormat("Bulk Install process ended..");
                // Continuations can still be running when RunBulkInstall returns. The UpdateFile
                // after this pause writes whatever results they have stored by then.
                Thread.Sleep(2000);
                UpdateFile();
            }
        }

        private static void Initialize()
        {
            fileList.Add(GeneralUtility.APMInsightConfPath);
            fileList.Add(GeneralUtility.AppFilterConfPath);
            fileList.Add(GeneralUtility.AgentMSIPath);
        }

        /// <summary>
        /// Loops for the life of the process on a pool thread, and that thread does not keep the
        /// process alive once Main returns.
        /// </summary>
        static void UpdateServerList()
        {
            while (true)
            {
                UpdateFile();
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Each argument must split on '=' into exactly two parts, or parsing stops and returns
        /// false. "/user=admin" sets adUserName to "admin", while "/pwd=a=b" (three parts) or
        /// "/verbose" (one part) fails the whole run. Keys are lower-cased before matching, so
        /// "/USER=x" also works. Two-part arguments with unknown keys are ignored.
        /// </summary>
        static bool ParseArguments(string[] args)
        {
            var isAppFilterKeyPresent = false;
            var isApmConfKeyPresent = false;
            foreach (string arg in args)
            {
                string[] ar = arg.Split('=');
                if (ar.Length == 2)
                {
                    switch (ar[0].ToLower())
                    {
                        case GeneralUtility.DOMAIN:
                            adDomain = ar[1].Trim();
                            break;
                        case GeneralUtility.HOST:
                            hostName = ar[1].Trim();
                            break;
                        case GeneralUtility.USER:
                            adUserName = ar[1].Trim();
                            break;
                        case GeneralUtility.PWD:
                            adPassword = ar[1].Trim();
                            break;
                        case GeneralUtility.LICENSEKEY:
                            licenseKey = ar[1].Trim();
                            break;
                        case GeneralUtility.APPFILTERPATH:
                            appFilterFilePath = ar[1].Trim();
                            AgentLogger.Instance.Log.InfoFormat("App filter key present.");
                            isAppFilterKeyPresent = true;
                            break;
                        case GeneralUtility.APMCONFPATH:
                            apmConfFilePath = ar[1].Trim();
                            AgentLogger.Instance.Log.InfoFormat("Apm Conf key present.");
                            isApmConfKeyPresent = true;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // Only the text before the first '=' is logged, so the value of a rejected
                    // argument does not reach the log.
                    AgentLogger.Instance.Log.WarnFormat("Invalid argument: {0}", ar[0]);
                    return false;
                }
            }
            AgentLogger.Instance.Log.InfoFormat("HostName : {0}", hostName);
            AgentLogger.Instance.Log.InfoFormat("AD UserName : {0}", adUserName);
            // Only a mask is logged, and only when a password was given.
            if (!string.IsNullOrEmpty(adPassword))
            {
                AgentLogger.Instance.Log.Info("AD Password : ***********");
            }
            AgentLogger.Instance.Log.InfoFormat("AD Domain : {0}", adDomain);
            AgentLogger.Instance.Log.InfoFormat("License Key : {0}", licenseKey);
            AgentLogger.Instance.Log.InfoFormat("App Filter File Path : {0}", appFilterFilePath);
            AgentLogger.Instance.Log.InfoFormat("Apm Conf File Path : {0}", apmConfFilePath);
            return IsArgumentsValid(isAppFilterKeyPresent,isApmConfKeyPresent);
        }

        /// <summary>
        /// User, password and domain are all required. A path key that was given must name an
        /// existing file, and giving it an empty value such as "/apmconfpath=" fails instead of
        /// meaning "no file". Leaving a path key out entirely is allowed.
        /// </summary>
        static bool IsArgumentsValid(bool isAppFilterKeyPresent,bool isApmConfKeyPresent)
        {
            var isValidArguments = !string.IsNullOrEmpty(adUserName) && !string.IsNullOrEmpty(adPassword) && !string.IsNullOrEmpty(adDomain);
                 

            if (isAppFilterKeyPresent)
            {
                if (string.IsNullOrEmpty(appFilterFilePath))
                {
                    AgentLogger.Instance.Log.Warn("App filter file path is empty.");
                    return false;
                }
                else if(!File.Exists(appFilterFilePath))
                {
                    AgentLogger.Instance.Log.Warn("App filter file path not exists.");
                    return false;
                }
            }

            if (isApmConfKeyPresent)
            {
                if (string.IsNullOrEmpty(apmConfFilePath))
                {
                    AgentLogger.Instance.Log.Warn("Apm Conf file path is empty.");
                    return false;
                }
                else if (!File.Exists(apmConfFilePath))
                {
                    AgentLogger.Instance.Log.Warn("Apm Conf file path not exists.");
                    return false;
                }
            }
            return isValidArguments;
        }
       

       
        /// <summary>
        /// Reads the hosts JSON as a Hashtable keyed by server name. If the result is not a
        /// Hashtable, it logs "map is null" and installs nothing. Exceptions are logged and
        /// swallowed, so Main carries on to its finally block.
        /// </summary>
        static void InstallAgentInAllServers(string userName, string password)
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Reading host details from {0}", GeneralUtility.APMHostsPath);
                var map = JSONFormatter.Instance.ReadObjectFromFile(GeneralUtility.APMHostsPath) as Hashtable;
                if (map != null)
                {
                    AgentLogger.Instance.Log.DebugFormat("No. of servers: {0}", map.Keys.Count);
                    foreach (string serverName in map.Keys)
                    {
                        // GetOrAdd keeps any entry already in serverMap, and a server value that
                        // is not a Hashtable is stored as null.
                        serverMap.GetOrAdd(serverName, map[serverName] as Hashtable);
                    }
                    RunBulkInstall(map.Keys.Cast<string>().ToList());

                }
                else
                {
                    AgentLogger.Instance.Log.DebugFormat("map is null");
                }              
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        private static void RunBulkInstall(List<string> serverList)
        {
            Stopwatch sw = Stopwatch.StartNew();
            AgentLogger.Instance.Log.DebugFormat("Bulk Install task started..");
            // Select is lazy. The ToList below enumerates it once, which is when each server's
            // task starts; enumerating resultTasks a second time would start a second round of
            // installs.
            var resultTasks = serverList.Select(key => CopyAndInstallAgentAsync(key));
            AgentLogger.Instance.Log.DebugFormat("Bulk Install Initiated..");
            var resultTaskList = resultTasks.ToList();
            foreach (var task in resultTaskList)
            {
                // Continuations run on pool threads as each task finishes, in any order. The
                // shared Stopwatch reports time since the whole batch began, not per server.
                task.ContinueWith((resultTask) =>
                {                  
                    // Faulted or cancelled tasks record nothing, so that server's entry stays as
                    // it was read from the file.
                    if (resultTask.Status == TaskStatus.RanToCompletion)
                    {
                        ServerResultModel result = resultTask.Result;
                        AgentLogger.Instance.Log.DebugFormat("Install task finished for : {0} | Time taken : {1} ms | End Time: {2} ", result.ServerName, sw.ElapsedMilliseconds, DateTime.Now.ToString("HH:mm:ss"));
                        // The server name comes from the keys added to serverMap earlier, so the
                        // indexer finds it.
                        var hash = serverMap[result.ServerName];
                        lock(lockObj)
                        {
                            hash["status"] = (int)result.Status;
                            hash["installtaskstatus"] = (int)result.InstallTaskStatus;
                            hash["mesg"] = result.ErrorMessage;
                        }
                        // Every finished server triggers a full rewrite of the hosts file, so
                        // results appear in it one at a time.
                        UpdateFile();
                    }
                });

            }
            // Waits only on the install tasks, not on the continuations attached to them.
            Task.WaitAll(resultTaskList.ToArray());
            sw.Stop();
            AgentLogger.Instance.Log.DebugFormat("Bulk Install task finished..");
            AgentLogger.Instance.Log.DebugFormat("Elapsed time : {0}", sw.Elapsed);
        }

        /// <summary>
        /// Task.Run moves the blocking copy and install onto the thread pool so all servers run at
        /// once; the await only unwraps the result.
        /// </summary>
        private static async  Task<ServerResultModel> CopyAndInstallAgentAsync(string key)
        {
            return await Task.Run(() => CopyAndInstallAgent(key));
        }
      
        /// <summary>
        /// Status starts at NotCopied, and each copy overwrites it with Copied or CopyFailed. A
        /// config file is copied only while every copy before it succeeded, so install runs only
        /// if all copies were Copied.
        /// </summary>
        static ServerResultModel CopyAndInstallAgent(string serverName)
        {          
            Stopwatch sw = Stopwatch.StartNew();
            AgentLogger.Instance.Log.DebugFormat("Install task started for {0}",serverName);
            ServerResultModel serverResultModel = new ServerResultModel(serverName,InstallStatus.NotCopied, string.Empty,InstallTaskStatus.NotStarted);
            try
            {
                CopyAgentMSI(serverResultModel,ADUserName, ADPassword, GeneralUtility.AgentMSIPath);
                if (serverResultModel.Status == InstallStatus.Copied && !string.IsNullOrEmpty(appFilterFilePath))
                {
                    CopyAgentConfigFile(serverResultModel,ADUserName, ADPassword, appFilterFilePath);
                }
                if (serverResultModel.Status == InstallStatus.Copied && !string.IsNullOrEmpty(apmConfFilePath))
                {
                    CopyAgentConfigFile(serverResultModel,ADUserName, ADPassword, apmConfFilePath);
                }
                if (serverResultModel.Status == InstallStatus.Copied)
                {
                    AgentLogger.Instance.Log.DebugFormat("Agent MSI copied to {0}",serverName);
                    string arguments = GetAgentCommandLineArguments();
                    InstallAgentMSI(serverResultModel, ADUserName, ADPassword, arguments);
                    AgentLogger.Instance.Log.DebugFormat("status : {0}", serverResultModel.Status.ToString());
                    AgentLogger.Instance.Log.DebugFormat("Install task ended for {0} | Time Taken: {1} ms", serverName, sw.ElapsedMilliseconds);
                    // Any status other than these three, such as Copied left behind by an
                    // unparsable WMI return value, logs nothing here.
                    switch (serverResultModel.Status)
                    {
                        case InstallStatus.InstallFailed:
                            AgentLogger.Instance.Log.DebugFormat("Failed to install Agent MSI {0}. Error: {1}", serverName, serverResultModel.ErrorMessage);
                            break;
                        case InstallStatus.Installed:
                            AgentLogger.Instance.Log.DebugFormat("Agent MSI is installed to {0}", serverName);
                            break;
                        case InstallStatus.AlreadyInstalled:
                            AgentLogger.Instance.Log.DebugFormat("Agent MSI is already installed to {0}", serverName);
                            break;
                    }
                }
                else
                {
                    AgentLogger.Instance.Log.DebugFormat("Failed to copy Agent files {0}. Error: {1}", serverName, serverResultModel.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            // This is set even when an exception was caught above, so Completed means the task
            // ended, not that the install succeeded.
            serverResultModel.InstallTaskStatus = InstallTaskStatus.Completed;
            return serverResultModel;
        }

        /// <summary>
        /// For licenseKey "K" with both paths set, this yields "license.key=K editconfig=false
        /// appfilterconfigfile=appfilter.conf configfile=apminsight.conf". Without a key, the
        /// string starts with a space. The config options pass the fixed names from GeneralUtility,
        /// not the local paths given on the command line.
        /// </summary>
        private static string GetAgentCommandLineArguments()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(licenseKey))
            {
                sb.AppendFormat("license.key={0}", licenseKey);
            }
            sb.Append(" editconfig=false");
            if (!string.IsNullOrEmpty(appFilterFilePath))
            {
                sb.AppendFormat(" appfilterconfigfile={0}", GeneralUtility.APPFILTER_CONF);
            }
            if (!string.IsNullOrEmpty(apmConfFilePath))
            {
                sb.AppendFormat(" configfile={0}", GeneralUtility.APMINSIGHT_CONF);
            }
            return sb.ToString();
        }


        /// <summary>
        /// CopyFileToRemoteMachine sets Copied or CopyFailed itself and catches its own errors.
        /// This catch records CopyFailed for anything that still escapes.
        /// </summary>
        public static void CopyAgentMSI(ServerResultModel serverResultModel, string adUserName, string adPassword,string fileName)
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Copying file {0} to {1}", fileName, serverResultModel.ServerName);
                GeneralUtility.CopyFileToRemoteMachine(serverResultModel, adDomain, adUserName, adPassword, fileName);
            }
            catch (Exception ex)
            {
                serverResultModel.ErrorMessage = ex.Message;
                serverResultModel.Status = InstallStatus.CopyFailed;
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Works like CopyAgentMSI. A failure here sets Status to CopyFailed, which stops any later
        /// copy and the install.
        /// </summary>
        public static void CopyAgentConfigFile(ServerResultModel serverResultModel, string adUserName, string adPassword,string fileName)
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Copying file {0} to {1}", fileName, serverResultModel.ServerName);
                GeneralUtility.CopyFileToRemoteMachine(serverResultModel, adDomain, adUserName, adPassword, fileName);
            }
            catch (Exception ex)
            {
                serverResultModel.ErrorMessage = ex.Message;
                serverResultModel.Status = InstallStatus.CopyFailed;
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Status is set by InstallAgentinRemoteMachine. An exception escaping that call is only
        /// logged here, leaving Status unchanged.
        /// </summary>
        public static void InstallAgentMSI(ServerResultModel serverResultModel, string adUserName, string adPassword, string arguments)
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Installing agent to {0}",serverResultModel.ServerName);
                AgentLogger.Instance.Log.DebugFormat("{0}> msiexec -i {1} {2}",serverResultModel.ServerName, GeneralUtility.APMINSIGHT_DOTNETAGENT_MSI, arguments);
                GeneralUtility.InstallAgentinRemoteMachine(serverResultModel, adDomain, adUserName, adPassword, arguments);             
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        

        /// <summary>
        /// When serverMap is empty nothing is written, so the hosts file keeps its contents until
        /// InstallAgentInAllServers has loaded it. Each write truncates and rewrites the whole
        /// file. Holding lockObj stops the continuations from changing entries in the middle of
        /// serialization.
        /// </summary>
        public static void UpdateFile()
        {              
            lock(lockObj)
            {
                if (serverMap.Count > 0)
                {
                    AgentLogger.Instance.Log.DebugFormat("Updating file : {0}",GeneralUtility.APMHostsPath);
                    string json = JSONFormatter.Instance.ToJSON(serverMap);
                    using (StreamWriter file = new StreamWriter(GeneralUtility.APMHostsPath, false))
                    {
                        file.WriteLine(json);
                    }
                }
            }           
        }      
    }
}
