/*
 * Test harness that starts the Main form on its own STA thread with Application.Run. Before that
 * it writes or deletes the gwServer.xml list file next to the test binary and points the
 * ServerPort setting at a free loopback port. Tests then reach the form only through Invoke (Do,
 * Ui, WaitFor, LogText), because its controls belong to that thread. Dispose posts Close and waits
 * for the thread to end, so each test gets a fresh form. The assembly attribute turns off parallel
 * test runs, since all tests share the list file, the setting and the /tmp port names.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using gwServer;
using gwServer.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace gwServer.Tests
{
    //在自己的STA线程上像Program一样运行Main窗口
    internal sealed class RunningMain : IDisposable
    {
        public Main Form;
        public Int32 Port;
        private Thread mThread;

        public static String ListFile
        {
            get { return Path.Combine(Application.StartupPath, "gwServer.xml"); }
        }

        //网关A1/SN001的列表，RS485和RS232接口的COM口名称由参数给出
        public static String List(String com485, String com232)
        {
            String ifs = "";
            String[] names = { "ETH", "RS485", "RS232" };
            String[] coms = { "", com485, com232 };
            for (Int32 i = 0; i < 3; i++)
            {
                ifs += "<interface><gwSN>SN001</gwSN><type>" + i + "</type><name>" + names[i] + "</name><com>" + coms[i] + "</com><ip /><port /></interface>";
            }
            return "<gwServer><gateway><name>A1</name><SN>SN001</SN><state>1</state><Tx>7</Tx><Rx>7</Rx></gateway>" + ifs + "</gwServer>";
        }

        //xml为null时删除列表文件
        public RunningMain(String xml)
        {
            if (xml == null)
            {
                File.Delete(ListFile);
            }
            else
            {
                File.WriteAllText(ListFile, xml);
            }
            // This must be set before Main is constructed below, so the form reads the new port.
            Port = FreePort();
            Settings.Default["ServerPort"] = Port;
            ManualResetEvent ready = new ManualResetEvent(false);
            Exception error = null;
            mThread = new Thread(() =>
            {
                try
                {
                    Form = new Main(new String[0]);
                    // Load fires only after the constructor has returned and the window handle
                    // exists, so Invoke works once ready is set.
                    Form.Load += (s, e) => ready.Set();
                    Application.Run(Form);
                }
                catch (Exception e)
                {
                    error = e;
                    ready.Set();
                }
            });
            mThread.SetApartmentState(ApartmentState.STA);
            mThread.Start();
            // Waits up to 30 seconds for the form to load or fail.
            Assert.True(ready.WaitOne(30000));
            if (error != null)
            {
                throw error;
            }
        }

        public static Int32 FreePort()
        {
            // Port 0 makes the system choose an unused port. The listener is stopped at once so
            // Main can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Int32 port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public T Ui<T>(Func<T> func)
        {
            // Invoke blocks until func has run on the form thread and returns its result as
            // object, hence the cast.
            return (T)Form.Invoke(func);
        }

        public void Do(Action action)
        {
            Form.Invoke(action);
        }

        public String LogText
        {
            get { return Ui(() => Form.txtLog.Text); }
        }

        //等待条件在窗口线程上成立，最多10秒
        public void WaitFor(Func<bool> cond)
        {
            // Polls up to 100 times at 100 ms intervals, then asserts once more so a condition
            // that never holds fails the test.
            for (Int32 i = 0; i < 100 && !Ui(cond); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Ui(cond));
        }

        public void Dispose()
        {
            // Close is posted without waiting for it. Join then waits up to 30 seconds for
            // Application.Run to return.
            Form.BeginInvoke(new Action(Form.Close));
            Assert.True(mThread.Join(30000));
        }
    }
}
