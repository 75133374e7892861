/*
 * Builds a WMI scope for root\CIMV2 on a named machine, optionally with credentials, and exposes
 * it with the options used. The constructor does all the work, so the scope exists as soon as the
 * object does. A failed connect is swallowed and leaves the scope unconnected.
 */
using System;
using System.Management;

namespace TMachInfo
{
    class CWMIConnection
    {
        private ManagementScope connectionScope;
        private ConnectionOptions options;

        public ManagementScope GetConnectionScope
        {
            get
            {
                return connectionScope;
            }
        }

        public ConnectionOptions GetOptions
        {
            get
            {
                return options;
            }
        }

        /// <summary>
        /// Sets the connection options for the WMI. 
        /// </summary>
        public static ConnectionOptions SetConnectionOptions()
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.Default;
            options.EnablePrivileges = true;//core is going to need this for the battery.

            return options;
        }

        /// <summary>
        /// Sets the connection scope for the WMI. 
        /// </summary>
        public static ManagementScope SetConnectionScope(string machineName, ConnectionOptions options)
        {
            ManagementScope connectionScope = new ManagementScope();
            // Machine "PC1" gives the path \\PC1\root\CIMV2.
            connectionScope.Path = new ManagementPath("\\\\" + machineName + "\\root\\CIMV2");
            connectionScope.Options = options;

            try
            {
                // Only ManagementException is swallowed, so other exception types propagate out of
                // the constructor.
                connectionScope.Connect();
            }
            catch (ManagementException)
            {
            }

            return connectionScope;
        }

        // Empty constructor
        public CWMIConnection()
        {
            // Uses the local machine name with no credentials, so the connection runs as the
            // current security context.
            EstablishConnection(null, null, null, System.Environment.MachineName);
        }

        public CWMIConnection(string userName, string password, string domain, string machineName)
        {
            EstablishConnection(userName, password, domain, machineName);
        }

        private void EstablishConnection(string userName, string password, string domain, string machineName)
        {
            options = SetConnectionOptions();

            if (domain != null || userName != null)
            {
                options.Username = domain + "\\" + userName;
                options.Password = password;
            }

            connectionScope = SetConnectionScope(machineName, options);
        }
    }
}
