/*
 * Entry point that keeps one running copy per executable path. If another process with the same
 * name runs from the same file, it posts a thread message asking that copy to show its window,
 * then exits. Otherwise it runs the Main form. The message value must equal Main.WM_SHOWMSG, which
 * Main's message filter handles.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;         //用来实现对PostThreadMessage函数的引用
using System.Diagnostics;

namespace gwServer
{
    static class Program
    {

        [DllImport("user32.dll", EntryPoint = "PostThreadMessage")]
        public static extern bool PostThreadMessage(int threadId, uint msg, IntPtr wParam, IntPtr lParam);

        //通知已启动实例显示窗口的线程消息
        private const uint WM_SHOWMSG = 0xB0B0;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //获取是否已经启动的应用程序实例
            Process instance = RunningInstance();
            //若无启动的实例，则正常启动程序
            if (instance == null)
            {
                //启动程序
                Application.Run(new Main(args));
            }
            else //若存在启动的实例，则激活该实例
            {
                //激活靠前窗口
                HandleRunningInstance(instance);
            }
        }

        /// <summary>
        /// A process with the same name started from a different path doesn't count. Forward
        /// slashes in the assembly location become backslashes so the path can match
        /// MainModule.FileName.
        /// </summary>
        private static Process RunningInstance()
        {
            //获取主线程进程对象
            Process current = Process.GetCurrentProcess();
            //根据进程名获取进程数组
            Process[] remoteByName = Process.GetProcessesByName(current.ProcessName);
            //遍历进程数组，查找当前进程对象
            foreach (Process process in remoteByName)
            {
                //根据条件比较进程对象，若是主线程进程对象，则跳过
                if (process.Id != current.Id)
                {
                    //根据当前执行程序的路径比较进程是否是启动的进程
                    if (System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == process.MainModule.FileName)
                    {
                        //返回启动的进程
                        return process;
                    }
                }
            }
            //没有找到已经启动的实例，则返回NULL
            return null;
        }
        /// <summary>
        /// Takes whichever of the first two same-name processes isn't this one and posts
        /// WM_SHOWMSG, with no parameters, to its first listed thread. PostThreadMessage doesn't
        /// wait for the message to be handled, and its result is ignored.
        /// </summary>
        private static void HandleRunningInstance(Process instance)
        {
            Process[] pro = Process.GetProcessesByName(instance.ProcessName);
            Process current = Process.GetCurrentProcess();
            int n;
            if (pro.Length > 0)
            {
                if (pro[0].Id != current.Id)
                {
                    n = Process.GetProcessById(pro[0].Id).Threads[0].Id;
                }
                else
                {
                    n = Process.GetProcessById(pro[1].Id).Threads[0].Id;
                }
                PostThreadMessage(n, WM_SHOWMSG, new IntPtr(), new IntPtr());
            }
        }
    }
}
