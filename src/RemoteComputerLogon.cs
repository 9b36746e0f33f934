/*
 * Opens an authenticated connection to a remote computer's \\name share root through the Windows
 * networking API on construction, and drops it on Dispose, so callers wrap remote file access in a
 * using block. Each constructor sets RemoteComputerName first, which also builds the UNC name, and
 * then connects. A non-zero result from the API throws Win32Exception, so a failed logon never
 * produces an object.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BulkInstall
{
    class RemoteComputerLogon : IDisposable
    {
        string _remoteComputerName;
        string _remoteUNCName;

        const int RESOURCETYPE_DISK = 0x00000001;
        const int CONNECT_UPDATE_PROFILE = 0x00000001;
        const int NO_ERROR = 0;
        const int CONNECT_INTERACTIVE = 0x00000008;
        const int CONNECT_PROMPT = 0x00000010;

        [DllImport("Mpr.dll", EntryPoint = "WNetUseConnection")]
        static extern int WNetUseConnection(
            IntPtr hwndOwner,
            NETRESOURCE lpNetResource,
            string lpPassword,
            string lpUserID,
            int dwFlags,
            string lpAccessName,
            string lpBufferSize,
            string lpResult
            );

        [DllImport("Mpr.dll", EntryPoint = "WNetCancelConnection2")]
        static extern int WNetCancelConnection2(
            string lpName,
            int dwFlags,
            bool fForce
            );

        public string RemoteComputerName
        {
            get { return _remoteComputerName; }
            // Setting the name always rebuilds the UNC name; for example, "srv01" becomes \\srv01.
            set
            {
                _remoteComputerName = value;
                _remoteUNCName = @"\\" + _remoteComputerName;
            }
        }
              
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Passes no credentials and asks the API to prompt the user interactively.
        /// </summary>
        public RemoteComputerLogon(string remoteComputerName)
        {
            RemoteComputerName = remoteComputerName;           
            CreateConnection(_remoteUNCName, null, null, true);    
        }

        public RemoteComputerLogon(string remoteComputerName, string userName, string password)
        {
            RemoteComputerName = remoteComputerName;
            UserName = userName;
            Password = password;         
            CreateConnection(_remoteUNCName, UserName, Password,false);
        }

        /// <summary>
        /// When domainName is null, the user is qualified with the computer name instead: ("srv01",
        /// null, "admin", pw) logs on as srv01\admin.
        /// </summary>
        public RemoteComputerLogon(string remoteComputerName, string domainName, string userName, string password)
        {
            RemoteComputerName = remoteComputerName;
            
            if (domainName == null)
            {
                UserName = remoteComputerName + @"\" + userName;
            }
            else
            {
                UserName = domainName + @"\" + userName;
            }
            Password = password;         
            CreateConnection(_remoteUNCName, UserName, Password);

        }

        public string GetErrorMessage(int errorCode)
        {
            return new Win32Exception(errorCode).Message;
        }
     
        /// <summary>
        /// NETRESOURCE is a class, so it is passed by reference as the native call expects. Only
        /// its type and remote name are filled in.
        /// </summary>
        void CreateConnection(string remoteUnc, string username, string password,bool promptUser=false)
        {
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = RESOURCETYPE_DISK;
            nr.lpRemoteName = remoteUnc;
            int result;
            if (promptUser)
            {
                result = WNetUseConnection(IntPtr.Zero, nr, "", "", (CONNECT_INTERACTIVE + CONNECT_PROMPT), null, null, null);
            }
            else
            {
                result = WNetUseConnection(IntPtr.Zero, nr, password, username, 0, null, null, null); 
            }

            if (result != NO_ERROR)
            {
                throw new Win32Exception(result);
            }
        }

        // Method to close the connection with remote computer.
        public void Dispose()
        {            
            // With fForce false, the connection is not closed while files on it are open. A
            // failure then throws from Dispose, and inside CopyFileToRemoteMachine's using block
            // that exception lands in its catch and marks the server CopyFailed.
            int result = WNetCancelConnection2(_remoteUNCName, CONNECT_UPDATE_PROFILE, false);
            if (result != NO_ERROR)
            {
                throw new Win32Exception(result);
            }
        }

        /// <summary>
        /// Field order and sequential layout must match the native NETRESOURCE structure, or the
        /// native call reads the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class NETRESOURCE
        {
            public int dwScope = 0;
            public int dwType = 0;
            public int dwDisplayType = 0;
            public int dwUsage = 0;
            public string lpLocalName = "";
            public string lpRemoteName = "";
            public string lpComment = "";
            public string lpProvider = "";
        } 
        
    }

}
