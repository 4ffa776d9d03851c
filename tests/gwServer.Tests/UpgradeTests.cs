/*
 * Checks the upgrade button against a local HttpListener. The first click must download
 * gwServer.exe from UpgradeUrl into gwServer_new.exe beside the list file and log it. The second
 * must get a 404, write no file and log the failure. The listener task answers exactly two
 * requests in order.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using gwServer.Properties;
using Xunit;

namespace gwServer.Tests
{
    public class UpgradeTests
    {
        [Fact]
        public void UpgradeDownloadsNewExeAndFailsOn404()
        {
            byte[] exe = { 77, 90, 1, 2, 3 };
            // FreePort picks the port, and the prefix must end in a slash for HttpListener.
            String url = "http://127.0.0.1:" + RunningMain.FreePort() + "/gwServer/";
            HttpListener http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            //第一次请求给出gwServer.exe，第二次回复404
            Task serve = Task.Run(() =>
            {
                HttpListenerContext ctx = http.GetContext();
                if (ctx.Request.Url.AbsolutePath == "/gwServer/gwServer.exe")
                {
                    ctx.Response.OutputStream.Write(exe, 0, exe.Length);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
                ctx = http.GetContext();
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            });
            // UpgradeUrl is set before the form starts, so the clicks target this listener.
            Settings.Default["UpgradeUrl"] = url;
            String newExe = Path.Combine(Path.GetDirectoryName(RunningMain.ListFile), "gwServer_new.exe");
            // Deleting any old download makes the byte comparison reflect only this click.
            File.Delete(newExe);
            using (RunningMain run = new RunningMain(null))
            {
                run.Do(() => run.Form.tsbUpgrade.PerformClick());
                Assert.Equal(exe, File.ReadAllBytes(newExe));
                Assert.Contains("升级文件已下载到" + newExe, run.LogText);
                File.Delete(newExe);
                run.Do(() => run.Form.tsbUpgrade.PerformClick());
                Assert.False(File.Exists(newExe));
                Assert.Contains("下载升级文件失败", run.LogText);
            }
            // The task ends only after both requests, so a missing second request blocks
            // GetContext and fails this wait.
            Assert.True(serve.Wait(5000));
            http.Stop();
        }
    }
}
