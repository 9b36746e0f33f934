// Stand-in for System.Management (WMI on a remote Windows server), used off Windows only. A server
// is the local folder /SERVER, and its ADMIN$ share is /SERVER/ADMIN$. Win32_Product.Install
// succeeds when the package file exists and answers 1619 (package could not be opened) otherwise.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        Packet = 4
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public AuthenticationLevel Authentication { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        /// <summary>
        /// \\SERVER\a\b is the local path /SERVER/a/b.
        /// </summary>
        internal static string ToLocalPath(string uncPath)
        {
            return "/" + uncPath.TrimStart('\\').Replace('\\', '/');
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            // The options, and with them the user name and password, are ignored here, unlike
            // System.Management, which uses them to connect.
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; set; }

        public void Connect()
        {
            string server = Path.Path.TrimStart('\\').Split('\\')[0];
            if (!Directory.Exists("/" + server))
            {
                throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : ManagementBaseObject
    {
        private const int ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619;

        public ManagementClass(ManagementScope scope, ManagementPath path, object options)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// The method name and options are ignored and only PackageLocation is read, unlike
        /// System.Management, which runs the named WMI method.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var outParameters = new ManagementBaseObject();
            string package = ManagementPath.ToLocalPath((string)inParameters["PackageLocation"]);
            outParameters["ReturnValue"] = File.Exists(package) ? 0 : ERROR_INSTALL_PACKAGE_OPEN_FAILED;
            return outParameters;
        }
    }
}
