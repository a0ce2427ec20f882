/*
 * Reads the command line into shared static settings, then opens the progress window modally. An
 * optional leading "-download URL" pair sets the download flag and URL and shifts parsing by two.
 * The next three arguments are domain, user and password, and each remaining one names a target
 * system. Too few arguments show the usage popup and end without opening the window.
 */
using System;
using GarmeRo.Utils;

namespace GarmeRo
{
    public static class App
    {
        /// <summary>
        /// GarmeRo.exe [-download URL] DOMAIN USER PASSWORD SYSTEM [SYSTEM ...]
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                int next = 0;
                if (args.Length > 1 && args[0] == "-download")
                {
                    UIUtil.isMSIDownload = true;
                    RemoteInstall.downloadUrl = args[1];
                    next = 2;
                }
                // At least one system is required: with -download, "GarmeRo.exe -download U D u p"
                // leaves 5 - 2 = 3 arguments, one short of four, so usage is shown.
                if (args.Length - next < 4)
                {
                    ButtonUtil.Create_Popup("Usage: GarmeRo.exe [-download URL] DOMAIN USER PASSWORD SYSTEM [SYSTEM ...]", null); //NO I18N
                    return;
                }
                Utils.Util.domainName = args[next];
                RemoteInstall.userName = args[next + 1];
                RemoteInstall.password = args[next + 2];
                for (next += 3; next < args.Length; next++)
                {
                    UIUtil.selectedList.Add(args[next]);
                }

                ProgressWindow window = new ProgressWindow();
                RemoteInstall.client.DownloadProgressChanged += window.client_DownloadProgressChanged;
                RemoteInstall.client.DownloadFileCompleted += window.client_DownloadFileCompleted;
                // Modal, so the closing popup shown from worker_Completed stays until it is dismissed.
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                Utils.Util.LogPrint("Main::" + ex.ToString());
            }
        }
    }
}
