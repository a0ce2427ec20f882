/*
 * Checks the download step against a local HTTP server and with an unparsable URL, the filing of
 * results under system titles, and the flattening of exception chains. The download tests point
 * the shared static RemoteInstall fields at a fresh temporary folder and delete it afterwards. The
 * first test also removes its handler from the shared client so later tests are unaffected.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GarmeRo;
using GarmeRo.Utils;
using Xunit;

public class BulkInstallTests
{
    [Fact]
    public async Task DownloadMSI_SavesTheServedFileAtTheMsiPath()
    {
        byte[] body = new byte[200000];
        new Random(7).NextBytes(body);
        // Binding to port 0 lets the OS choose a free port; the probe is stopped so that
        // HttpListener can take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task serving = Task.Run(() =>
        {
            HttpListenerContext context = listener.GetContext();
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        // Ends in a separator because DownloadMSI appends BulkInstall to agentInstallDir directly.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        RemoteInstall.agentInstallDir = dir;
        RemoteInstall.downloadUrl = "http://127.0.0.1:" + port + "/agent.msi";
        TaskCompletionSource<AsyncCompletedEventArgs> completed = new TaskCompletionSource<AsyncCompletedEventArgs>();
        AsyncCompletedEventHandler handler = (sender, e) => completed.TrySetResult(e);
        RemoteInstall.client.DownloadFileCompleted += handler;
        try
        {
            RemoteInstall.DownloadMSI();
            // Racing against a 30-second delay turns a missing completion event into a failure
            // instead of a hung test.
            Assert.Same(completed.Task, await Task.WhenAny(completed.Task, Task.Delay(30000)));
            Assert.Null((await completed.Task).Error);
            await serving;
            Assert.Equal(body, File.ReadAllBytes(dir + RemoteInstall.BulkInstallDir + "\\" + RemoteInstall.DEFAULT_AGENT_MSI));
        }
        finally
        {
            RemoteInstall.client.DownloadFileCompleted -= handler;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void DownloadMSI_PassesOnAnErrorBeforeTheDownloadStarts()
    {
        // The window waits for the download's completion event, which never comes if the
        // download cannot start, so the error must reach the window's worker instead.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        RemoteInstall.agentInstallDir = dir;
        RemoteInstall.downloadUrl = "updates.example.com/Agent.msi";
        try
        {
            Assert.Throws<UriFormatException>(() => RemoteInstall.DownloadMSI());
        }
        finally
        {
            // Needed because DownloadMSI creates the folder before new Uri throws on the
            // scheme-less URL.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AddErrorMsgs_FilesPendingMessagesUnderTheNextTitleOnly()
    {
        ErrorWindowUtil.AddErrorMsg("copy failed");
        ErrorWindowUtil.AddErrorMsg("retry failed");
        ErrorWindowUtil.AddErrorMsgs("sys1");
        ErrorWindowUtil.AddErrorMsgs("sys2");
        ErrorWindowUtil.AddErrorMsg("Agent Installation Successful");
        ErrorWindowUtil.AddErrorMsgs("sys3");
        string nl = Environment.NewLine;
        // sys2 gets no entry because nothing was pending when it was filed. Each message is
        // indented four spaces under its title.
        Assert.Equal("sys1:" + nl + "    copy failed" + nl + "    retry failed" + nl + "sys3:" + nl + "    Agent Installation Successful" + nl, ErrorWindowUtil.GetErrorMsgs());
    }

    [Fact]
    public void GetAllErrorMsg_GivesOuterThenInnerMessages()
    {
        Exception error = new WebException("outer", new IOException("inner"));
        Assert.Equal("outer; inner", Util.GetAllErrorMsg(error));
    }
}
