/*
 * Shows a progress window that runs a bulk agent installation on a background thread: it can first
 * download the agent MSI and check its signature, then copy it to and install it on each selected
 * system. Window_ContentRendered starts a BackgroundWorker whose worker_DoWork runs these steps
 * and reports (percent, label) pairs. worker_ProgressChanged applies those pairs to an overall bar
 * and a per-step bar. The two client_ handlers take download events, filling downloadProgress and
 * setting downloadComplete, which worker_DoWork polls. worker_Completed logs the outcome, closes
 * the window and shows a popup.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using GarmeRo.Utils;

namespace GarmeRo
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Starts true so that, when no download is requested, worker_DoWork goes straight to
        /// installing; the download path sets it false and then sets it from the signature check.
        /// </summary>
        public bool downloadSuccess = true;
        /// <summary>
        /// Set by client_DownloadFileCompleted whatever the download's result; worker_DoWork's
        /// polling loop waits for it.
        /// </summary>
        public bool downloadComplete = false;
        /// <summary>
        /// Static, so it is shared across windows; it ends up holding the result of the last system
        /// that reached installation or the last error recorded.
        /// </summary>
        public static bool isSuccess = false;
        /// <summary>
        /// Percentages appended by client_DownloadProgressChanged; worker_DoWork only ever reports
        /// the last entry.
        /// </summary>
        private ArrayList downloadProgress = new ArrayList();
        /// <summary>
        /// GWL_STYLE and WS_SYSMENU let Window_Loaded read the window style and clear the
        /// system-menu bit.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        /// <summary>
        /// Number of selected systems, set at the start of worker_DoWork and used as part of the
        /// divisor for each overall-bar step.
        /// </summary>
        private int sysCount;
        public string InstallText { get; set; }
	    /// <summary>
	    /// Set once a 100 report has moved the overall bar; after that, worker_DoWork sends no more
	    /// download reports and skips the closing 100 report for the download.
	    /// </summary>
	    private bool isprogressAdded = false;
	    /// <summary>
	    /// 1 when the MSI download counts as a step of the overall bar, otherwise 0.
	    /// </summary>
	    private int downloadcount;
        public ProgressWindow()
        {
            InitializeComponent();
            this.Title = "ME Applications Manager Bulk installation in Progress";
            InstallText = "ME Applications Manager Bulk Install";
            // Binding the window to itself lets the XAML bindings, such as InstallText, resolve
            // against this window's properties.
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Clearing WS_SYSMENU removes the title bar's system menu and its close button while
            // the window is shown.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        // Start the BackgroundWorker when the window is rendered
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                // The worker is created on the UI thread, so its ProgressChanged and
                // RunWorkerCompleted handlers run on the UI thread and may touch the controls.
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                worker.DoWork += worker_DoWork;
                worker.ProgressChanged += worker_ProgressChanged;
                worker.RunWorkerCompleted += worker_Completed;
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Utils.Util.LogPrint("Window_ContentRendered::" + ex.ToString());
            }
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            int successCnt = 0;
            int failureCnt = 0;
            try
            {
                sysCount = UIUtil.selectedList.Count;
                BackgroundWorker worker = sender as BackgroundWorker;

                if (UIUtil.isMSIDownload)
                {
                    Utils.Util.UploadLogPrint("Downloading latest " + RemoteInstall.DEFAULT_AGENT_MSI);
                    downloadSuccess = false;
	                downloadcount = 1;
	                // Seeding a 0 gives the polling loop a value to report before the first
	                // download progress event arrives.
	                downloadProgress.Add(0);
                    RemoteInstall.DownloadMSI();
                    worker.ReportProgress(0, "Downloading " + RemoteInstall.DEFAULT_AGENT_MSI);
                    // Polls every 100 ms and re-reports the latest percentage, so the per-step bar
                    // follows the download until it completes.
                    while (!downloadComplete)
                    {
                        if (downloadProgress.Count > 0 && !isprogressAdded)
                        {
                            worker.ReportProgress(int.Parse(downloadProgress[downloadProgress.Count - 1].ToString()), "Downloading " + RemoteInstall.DEFAULT_AGENT_MSI);
                        }
                        System.Threading.Thread.Sleep(100);
                    }

	                // Makes sure the download step still advances the overall bar when no 100
	                // report reached the bar during the loop.
	                if (!isprogressAdded)
	                {
		                worker.ReportProgress(100, "Downloading " + RemoteInstall.DEFAULT_AGENT_MSI);
	                }
                    string installDirectory = RemoteInstall.agentInstallDir + RemoteInstall.BulkInstallDir;
                    string installPath = installDirectory + "\\" + RemoteInstall.DEFAULT_AGENT_MSI;
                    // Whether the download succeeded rests only on the signature of the file in
                    // the bulk install directory, replacing whatever client_DownloadFileCompleted
                    // set.
                    if (Utils.Util.IsSignatureVerified(installPath))
                    {
                        downloadSuccess = true;
                    }
                    else
                    {
                        downloadSuccess = false;
                    }
                }
                if (downloadSuccess)
                {
                    // Download Sucess Case
                    if (downloadSuccess)
                    {
                        // Deletes any existing bulk installation folder and its contents before
                        // the copies begin.
                        if (Directory.Exists(RemoteInstall.agentInstallDir + "\\" + RemoteInstall.BulkInstallationPath))
                        {
                            Directory.Delete(RemoteInstall.agentInstallDir + "\\" + RemoteInstall.BulkInstallationPath, true);
                        }
                        // For each system, a 0 report goes out before copying, a 50 report before
                        // installing and a 100 report after either outcome, so failed systems also
                        // advance the overall bar.
                        foreach (string system in UIUtil.selectedList)
                        {
                            // start copying
                            worker.ReportProgress(0, "Copying msi to " + system);
                            string copyMsg = RemoteInstall.Copymsi(system, Utils.Util.domainName, RemoteInstall.userName, RemoteInstall.password);

                            // An empty or null message from Copymsi or InstallAgent means that
                            // step succeeded; any text is treated as the failure reason.
                            if (String.IsNullOrEmpty(copyMsg))
                            {
                                // start installation
                                worker.ReportProgress(50, "Installing agent in " + system);
                                string installedMessage = RemoteInstall.InstallAgent(system, Utils.Util.domainName, RemoteInstall.userName, RemoteInstall.password);

                                if (String.IsNullOrEmpty(installedMessage))
                                {
                                    successCnt++;
                                    // The success message goes into the same message list as the
                                    // failures.
                                    ErrorWindowUtil.AddErrorMsg("Agent Installation Successful");
                                    isSuccess = true;
                                }
                                else
                                {
                                    failureCnt++;
                                    ErrorWindowUtil.AddErrorMsg(installedMessage);
                                    isSuccess = false;
                                }
                            }
                            else
                            {
                                ErrorWindowUtil.AddErrorMsg(copyMsg);
                                failureCnt++;
                            }
                            worker.ReportProgress(100, system);
                            System.Threading.Thread.Sleep(100);
                        }
                        Utils.Util.UploadLogPrint("Success : " +successCnt);
                        Utils.Util.UploadLogPrint("failure : " +failureCnt);
                    }

                    else
                    {
                        Utils.Util.UploadLogPrint(RemoteInstall.BulkInstallzip + " download failed");
                        pbStatus.Value = 100;
                    }
                }
                else
                {
                    try
                    {
                        // Removes the downloaded MSI after a failed download or signature check.
                        if (File.Exists(RemoteInstall.agentInstallDir + RemoteInstall.BulkInstallDir + "\\" + RemoteInstall.DEFAULT_AGENT_MSI))
                        {
                            File.Delete(RemoteInstall.agentInstallDir + RemoteInstall.BulkInstallDir + "\\" + RemoteInstall.DEFAULT_AGENT_MSI);
                        }
                        Utils.Util.UploadLogPrint(RemoteInstall.DEFAULT_AGENT_MSI + " download failed");
                        ErrorWindowUtil.AddErrorMsg(RemoteInstall.DEFAULT_AGENT_MSI + " download failed"); //NO I18N
                        // pbStatus is a UI control and this code runs on the worker thread, so the
                        // update is marshalled through the Dispatcher; it fills the overall bar.
                        Dispatcher.Invoke(new Action(() => pbStatus.Value = 100));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Util.LogPrint("worker_DoWork::" + ex.ToString());
                // Passed on, so worker_Completed sees it in e.Error and reports the run as failed.
                throw;
            }


        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                if (e.ProgressPercentage == 100)
                {
                    // Each 100 report moves the overall bar one step of 100 / (sysCount +
                    // downloadcount). With 3 systems and a download that is 100 / (3 + 1) = 25 per
                    // step. Without a download, downloadcount stays 0, giving 100 / 3 per system.
                    pbStatus.Value += (100.0 / (sysCount + downloadcount));
	                isprogressAdded = true;
                }
                // pbsStatus shows progress within the current step, and sysname shows the label:
                // the step description, or the system name on its closing 100 report.
                pbsStatus.Value = e.ProgressPercentage;
                sysname.Text = e.UserState.ToString();
                ErrorWindowUtil.AddErrorMsgs(sysname.Text);
            }
            catch (Exception ex)
            {
                Utils.Util.LogPrint("worker_ProgressChanged::" + ex.ToString());
            }
        }

        private void worker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // e.Error is set when worker_DoWork rethrows an exception it caught.
                if (e.Cancelled)
                {
                    Utils.Util.LogPrint("Bulk Install has been canceled.");
                }
                else if (e.Error != null)
                {
                    Utils.Util.LogPrint("Bulk Installation Failed With Error Message...  " + e.Error.Message);
                    isSuccess = false;
                    ErrorWindowUtil.AddErrorMsg("Bulk Installation Failed With Error Message...  " + e.Error.Message);
                }
                else
                {
                    Utils.Util.LogPrint("Bulk Installation completed!  ");
                }

                // Blocks the UI thread for one second before the window closes.
                System.Threading.Thread.Sleep(1000);
                ErrorWindowUtil.AddErrorMsgs("Bulk Install");
                this.Close();
                // The popup is shown after the window closes, whether the run was cancelled,
                // failed or completed.
                ButtonUtil.Create_Popup("Bulk installation completed", null); //NO I18N
            }
            catch (Exception ex)
            {
                Utils.Util.LogPrint("worker_Completed::" + ex.ToString());
            }
        }
        public void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                // Appends each percentage rather than overwriting it; worker_DoWork reads only the
                // newest entry.
                downloadProgress.Add(e.ProgressPercentage);
            }
            catch (Exception ex)
            {
                Utils.Util.LogPrint("client_DownloadProgressChanged::" + ex.ToString());
            }
        }

        public void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // Set before checking the result, so worker_DoWork's polling loop ends whether the
                // download was cancelled, failed or succeeded.
                this.downloadComplete = true;
                if (e.Cancelled)
                {
                    Utils.Util.LogPrint("Download has been canceled.");
                }
                else if (e.Error != null)
                {
                    Utils.Util.LogPrint("Download Failed With Error Message...  " + e.Error.ToString());
                    isSuccess = false;
                    ErrorWindowUtil.AddErrorMsg("Download Failed for  With Error Message..." + Utils.Util.GetAllErrorMsg(e.Error));
                }
                else
                {
                    // worker_DoWork later overwrites this with the outcome of the signature check.
                    this.downloadSuccess = true;
                    Utils.Util.LogPrint("Download completed!  ");
                }
            }
            catch (Exception ex)
            {
                Utils.Util.LogPrint("client_DownloadFileCompleted::" + ex.ToString());
            }
        }

        /// <summary>
        /// These user32 imports read and write the window style word; Window_Loaded uses them to
        /// remove the system menu.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    }
}
