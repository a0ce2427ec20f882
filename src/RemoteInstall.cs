/*
 * Deploys an agent MSI to remote Windows systems in three steps that share one file path and must
 * run in order. DownloadMSI fetches the package asynchronously into the BulkInstall folder beside
 * the program and reports through the static client's events. Copymsi maps a system's C$ share
 * with the given credentials and copies the file to C:\BulkInstall there. InstallAgent then has
 * that system's WMI install the package from that local path. Copymsi and InstallAgent return an
 * empty string on success and a message on failure, logging the details.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using GarmeRo.Utils;

namespace GarmeRo
{
    /// <summary>
    /// Downloads the agent MSI, copies it to a system's admin share and installs it there over WMI.
    /// </summary>
    public static class RemoteInstall
    {
        public const string DEFAULT_AGENT_MSI = "Agent.msi";
        /// <summary>
        /// The folder, under agentInstallDir here and under C:\ on each system, that holds the MSI.
        /// </summary>
        public const string BulkInstallDir = "BulkInstall";
        public const string BulkInstallationPath = "BulkInstallation";
        public const string BulkInstallzip = "BulkInstallation.zip";
        private const int RESOURCETYPE_DISK = 1;
        /// <summary>
        /// The program's own folder, ending in a backslash.
        /// </summary>
        public static string agentInstallDir = AppDomain.CurrentDomain.BaseDirectory;
        public static string userName;
        public static string password;
        /// <summary>
        /// Where DownloadMSI fetches the MSI from; the start sets it from -download.
        /// </summary>
        public static string downloadUrl;
        /// <summary>
        /// The start hooks the progress window's download handlers to this client.
        /// </summary>
        public static WebClient client = new WebClient();

        public static void DownloadMSI()
        {
            try
            {
                // agentInstallDir already ends in a backslash, so C:\Tools\ gives
                // C:\Tools\BulkInstall with no separator added here.
                string installDirectory = agentInstallDir + BulkInstallDir;
                Directory.CreateDirectory(installDirectory);
                // This returns once the download starts. The file is complete only when
                // DownloadFileCompleted fires with no Error. A URL without a scheme makes new Uri
                // throw before any event is raised.
                client.DownloadFileAsync(new Uri(downloadUrl), installDirectory + "\\" + DEFAULT_AGENT_MSI);
            }
            catch (Exception ex)
            {
                Util.LogPrint("DownloadMSI::" + ex.ToString());
                // No completion event follows, so the caller must not wait for one.
                throw;
            }
        }

        public static string Copymsi(string system, string domain, string user, string password)
        {
            string share = "\\\\" + system + "\\C$";
            bool connected = false;
            try
            {
                NETRESOURCE resource = new NETRESOURCE();
                resource.dwType = RESOURCETYPE_DISK;
                resource.lpRemoteName = share;
                int result = WNetAddConnection2(resource, password, domain + "\\" + user, 0);
                if (result != 0)
                {
                    // Win32Exception turns the code into its system message, which the catch puts
                    // into the returned text.
                    throw new Win32Exception(result);
                }
                // Set only after a successful connect, so the finally cancels only a connection
                // this call made.
                connected = true;
                string remoteDirectory = share + "\\" + BulkInstallDir;
                // On the system this is C:\BulkInstall, the path InstallAgent gives the installer.
                Directory.CreateDirectory(remoteDirectory);
                File.Copy(agentInstallDir + BulkInstallDir + "\\" + DEFAULT_AGENT_MSI, remoteDirectory + "\\" + DEFAULT_AGENT_MSI, true);
                return "";
            }
            catch (Exception ex)
            {
                Util.LogPrint("Copymsi::" + ex.ToString());
                return "Copying " + DEFAULT_AGENT_MSI + " to " + system + " failed: " + Util.GetAllErrorMsg(ex); //NO I18N
            }
            finally
            {
                if (connected)
                {
                    // The forced cancel drops the session even if files are still open.
                    WNetCancelConnection2(share, 0, true);
                }
            }
        }

        /// <summary>
        /// Connects to root\cimv2 on the system with the same credentials and calls
        /// Win32_Product.Install. It depends on Copymsi having already placed the file, because the
        /// package path is local to that system.
        /// </summary>
        public static string InstallAgent(string system, string domain, string user, string password)
        {
            try
            {
                ConnectionOptions options = new ConnectionOptions();
                options.Username = domain + "\\" + user;
                options.Password = password;
                // Impersonate lets the remote provider act as the given user, and EnablePrivileges
                // enables that user's privileges for the call.
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.EnablePrivileges = true;
                ManagementScope scope = new ManagementScope("\\\\" + system + "\\root\\cimv2", options);
                scope.Connect();
                using (ManagementClass product = new ManagementClass(scope, new ManagementPath("Win32_Product"), null))
                using (ManagementBaseObject inParams = product.GetMethodParameters("Install"))
                {
                    inParams["PackageLocation"] = "C:\\" + BulkInstallDir + "\\" + DEFAULT_AGENT_MSI;
                    inParams["Options"] = "";
                    inParams["AllUsers"] = true;
                    using (ManagementBaseObject outParams = product.InvokeMethod("Install", inParams, null))
                    {
                        // Zero means the install succeeded. Any other code is logged and put into
                        // the returned message.
                        uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
                        if (returnValue == 0)
                        {
                            return "";
                        }
                        Util.LogPrint("InstallAgent:: " + system + " returned " + returnValue);
                        return "Agent installation failed in " + system + " with return code " + returnValue; //NO I18N
                    }
                }
            }
            catch (Exception ex)
            {
                Util.LogPrint("InstallAgent::" + ex.ToString());
                return "Agent installation failed in " + system + ": " + Util.GetAllErrorMsg(ex); //NO I18N
            }
        }

        /// <summary>
        /// Mirrors the Win32 NETRESOURCE layout field for field. As a class it is marshalled by
        /// reference, which gives the pointer WNetAddConnection2 expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);
    }
}
