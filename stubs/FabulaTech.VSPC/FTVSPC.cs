/*
 * 替身（stand-in）：代替虚拟串口驱动及其.NET控件的小型实现，不是厂家的驱动。
 * 真正的驱动是Windows内核驱动；这里每个虚拟串口是一个Linux伪终端，
 * 串口程序（stty、cat、python等）打开 /tmp/<PortName>（Path.GetTempPath()）即可使用。
 * 只实现 src/ 用到的成员；不模拟许可，LicenseKey 原样保存。
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace FabulaTech.VSPC
{
    //错误码
    public enum FTVSPCErrorCode : int
    {
        FTVSPC_SUCCESS = 0,
        FTVSPC_ALREADY_EXIST_BUT_NOT_PERMANENT,
        FTVSPC_ALREADY_OPENED_EXCL,
        FTVSPC_PORT_NOT_FOUND,
    }
    //数据位（值即位数，5、6位也按位数上报）
    public enum FTVSPCDataBits : int
    {
        FTVSPC_DATABITS_7 = 7,
        FTVSPC_DATABITS_8 = 8,
    }
    //停止位（1位停止位上报为ZERO，2位上报为TWO）
    public enum FTVSPCStopBits : int
    {
        FTVSPC_STOPBITS_ZERO = 0,
        FTVSPC_STOPBITS_ONE,
        FTVSPC_STOPBITS_TWO,
    }
    //校验位
    public enum FTVSPCParity : int
    {
        FTVSPC_PARITY_NONE = 0,
        FTVSPC_PARITY_ODD,
        FTVSPC_PARITY_EVEN,
    }

    //虚拟串口管理控件
    public class FTVSPCControl
    {
        //本进程已创建的端口名称，值为附着在该名称上的端口对象（未附着时为null）
        internal static Dictionary<String, FTVSPCPort> mPorts = new Dictionary<String, FTVSPCPort>();
        //最后一次错误
        private FTVSPCErrorCode mLastError = FTVSPCErrorCode.FTVSPC_SUCCESS;

        //许可key，原样保存
        public String LicenseKey { get; set; }

        //创建端口，名称已存在时抛出异常
        public void CreatePort(String name)
        {
            lock (mPorts)
            {
                if (mPorts.ContainsKey(name))
                {
                    mLastError = FTVSPCErrorCode.FTVSPC_ALREADY_EXIST_BUT_NOT_PERMANENT;
                    throw new InvalidOperationException("端口【" + name + "】已存在");
                }
                mPorts.Add(name, null);
            }
        }

        //删除端口，名称不存在时抛出异常
        public void RemovePort(String name)
        {
            lock (mPorts)
            {
                if (!mPorts.Remove(name))
                {
                    mLastError = FTVSPCErrorCode.FTVSPC_PORT_NOT_FOUND;
                    throw new InvalidOperationException("端口【" + name + "】不存在");
                }
            }
        }

        public FTVSPCErrorCode GetLastError()
        {
            return mLastError;
        }
    }

    //虚拟串口，附着后是一个伪终端
    public class FTVSPCPort
    {
        public delegate void _ONOPEN(uint pid, String path);
        public delegate void _ONCLOSE();
        public delegate void _ONRTS(bool flag);
        public delegate void _ONBAUDRATE(uint baudRate);
        public delegate void _ONDATABITS(FTVSPCDataBits dataBits);
        public delegate void _ONPARITY(FTVSPCParity parity);
        public delegate void _ONSTOPBITS(FTVSPCStopBits stopBits);
        public delegate void _ONRXCHAR();

        /// <summary>
        /// Nothing in this stub raises OnOpen, OnClose or OnRts, so handlers attached to them never
        /// run here. The only events fired are OnRxChar and the four line-setting events, all from
        /// the background read thread. The real control reports the serial program opening and
        /// closing the port.
        /// </summary>
        public event _ONOPEN OnOpen;
        public event _ONCLOSE OnClose;
        public event _ONRTS OnRts;
        public event _ONBAUDRATE OnBaudRate;
        public event _ONDATABITS OnDataBits;
        public event _ONPARITY OnParity;
        public event _ONSTOPBITS OnStopBits;
        public event _ONRXCHAR OnRxChar;

        /// <summary>
        /// In this stub these are only stored values. Setting Cts, Dsr, Dcd, Ring, Break or the
        /// error flags sends nothing to the program on the pseudo-terminal, and BitrateEmulation,
        /// Permanent and QueryOpen change no behaviour. In the real control they act on the virtual
        /// port itself.
        /// </summary>
        public bool BitrateEmulation { get; set; }
        public bool Break { get; set; }
        public bool Cts { get; set; }
        public bool Dcd { get; set; }
        public bool Dsr { get; set; }
        public bool Framing { get; set; }
        public bool Overrun { get; set; }
        public bool Parity { get; set; }
        public bool Permanent { get; set; }
        public String PortName { get; set; }
        public bool QueryOpen { get; set; }
        public bool Ring { get; set; }

        /* =============libc中的伪终端和termios函数============= */
        private const Int32 O_RDWR = 2;
        private const Int32 O_NOCTTY = 0x100;
        private const Int32 O_NONBLOCK = 0x800;
        private const Int16 POLLIN = 1;
        private const Int32 TCSANOW = 0;
        //termios中c_cflag的偏移和各标志位
        private const Int32 CFLAG_OFFSET = 8;
        private const UInt32 CSIZE = 0x30;
        private const UInt32 CSTOPB = 0x40;
        private const UInt32 PARENB = 0x100;
        private const UInt32 PARODD = 0x200;
        //B0至B38400和B57600至B4000000对应的波特率
        private static readonly UInt32[] mLowRates = { 0, 50, 75, 110, 134, 150, 200, 300, 600, 1200, 1800, 2400, 4800, 9600, 19200, 38400 };
        private static readonly UInt32[] mHighRates = { 57600, 115200, 230400, 460800, 500000, 576000, 921600, 1000000, 1152000, 1500000, 2000000, 2500000, 3000000, 3500000, 4000000 };

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public Int32 fd;
            public Int16 events;
            public Int16 revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 posix_openpt(Int32 flags);
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 grantpt(Int32 fd);
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 unlockpt(Int32 fd);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(Int32 fd);
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 open(String path, Int32 flags);
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 close(Int32 fd);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(Int32 fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(Int32 fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 poll(ref PollFd fds, UInt32 nfds, Int32 timeout);
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 tcgetattr(Int32 fd, byte[] termios);
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 tcsetattr(Int32 fd, Int32 action, byte[] termios);
        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")]
        private static extern UInt32 cfgetospeed(byte[] termios);
        [DllImport("libc", SetLastError = true)]
        private static extern Int32 symlink(String target, String linkPath);

        //伪终端主、从设备描述符
        private Int32 mMaster = -1;
        private Int32 mSlave = -1;
        //串口程序使用的链接 /tmp/<PortName>
        private String mLinkPath;
        //读线程及其运行标志
        private Thread mReadThread;
        private volatile bool mRunning;
        //从伪终端读到、等待ReadArray取走的数据
        private Queue<byte> mQueue = new Queue<byte>();
        //termios的不透明缓冲区和上一次的c_cflag
        private byte[] mTermios = new byte[256];
        private UInt32 mLastCflag;

        //附着：打开伪终端，链接到 /tmp/<PortName>，启动读线程
        public void Attach()
        {
            lock (FTVSPCControl.mPorts)
            {
                FTVSPCPort owner;
                if (PortName == null || !FTVSPCControl.mPorts.TryGetValue(PortName, out owner))
                {
                    throw new InvalidOperationException("端口【" + PortName + "】未创建");
                }
                if (owner != null)
                {
                    throw new InvalidOperationException("端口【" + PortName + "】已被附着");
                }
                mMaster = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
                if (mMaster < 0 || grantpt(mMaster) != 0 || unlockpt(mMaster) != 0)
                {
                    Int32 errno = Marshal.GetLastWin32Error();
                    CloseFds();
                    throw new IOException("打开伪终端失败，errno=" + errno);
                }
                String slavePath = Marshal.PtrToStringAnsi(ptsname(mMaster));
                //保持一个从设备描述符，串口程序关闭端口时伪终端不会挂断
                mSlave = open(slavePath, O_RDWR | O_NOCTTY);
                if (mSlave < 0 || tcgetattr(mSlave, mTermios) != 0)
                {
                    Int32 errno = Marshal.GetLastWin32Error();
                    CloseFds();
                    throw new IOException("打开" + slavePath + "失败，errno=" + errno);
                }
                cfmakeraw(mTermios);
                tcsetattr(mSlave, TCSANOW, mTermios);
                mLastCflag = BitConverter.ToUInt32(mTermios, CFLAG_OFFSET);
                mLinkPath = Path.Combine(Path.GetTempPath(), PortName);
                File.Delete(mLinkPath);
                if (symlink(slavePath, mLinkPath) != 0)
                {
                    Int32 errno = Marshal.GetLastWin32Error();
                    CloseFds();
                    throw new IOException("创建链接" + mLinkPath + "失败，errno=" + errno);
                }
                FTVSPCControl.mPorts[PortName] = this;
            }
            mRunning = true;
            mReadThread = new Thread(ReadThread);
            mReadThread.IsBackground = true;
            mReadThread.Start();
        }

        //断开：停止读线程，关闭描述符，删除链接
        public void Detach()
        {
            mRunning = false;
            if (mReadThread != null)
            {
                mReadThread.Join();
                mReadThread = null;
            }
            CloseFds();
            lock (FTVSPCControl.mPorts)
            {
                if (mLinkPath != null)
                {
                    File.Delete(mLinkPath);
                    mLinkPath = null;
                }
                if (PortName != null && FTVSPCControl.mPorts.ContainsKey(PortName) && FTVSPCControl.mPorts[PortName] == this)
                {
                    FTVSPCControl.mPorts[PortName] = null;
                }
            }
        }

        //等待读取的字节数
        public UInt32 InQueueBytes
        {
            get
            {
                lock (mQueue)
                {
                    return (UInt32)mQueue.Count;
                }
            }
        }

        //从接收队列读取最多count个字节
        public UInt32 ReadArray(ref byte[] data, UInt32 count)
        {
            lock (mQueue)
            {
                UInt32 len = (UInt32)Math.Min(Math.Min(count, (UInt32)mQueue.Count), (UInt32)data.Length);
                for (Int32 i = 0; i < len; i++)
                {
                    data[i] = mQueue.Dequeue();
                }
                return len;
            }
        }

        //把数据写给打开该端口的串口程序；伪终端的缓冲区满时（没有程序读取）余下的数据丢弃，如同串口线上无人接收
        public void WriteArray(byte[] data, UInt32 count)
        {
            Int32 done = 0;
            while (done < count)
            {
                byte[] rest = new byte[count - done];
                Array.Copy(data, done, rest, 0, rest.Length);
                Int32 n = (Int32)write(mMaster, rest, (IntPtr)rest.Length);
                if (n <= 0)
                {
                    return;
                }
                done += n;
            }
        }

        private void CloseFds()
        {
            if (mSlave >= 0)
            {
                close(mSlave);
                mSlave = -1;
            }
            if (mMaster >= 0)
            {
                close(mMaster);
                mMaster = -1;
            }
        }

        //读线程：每100ms查询一次主设备，读到数据则触发OnRxChar；线路设置变化则触发各设置事件
        private void ReadThread()
        {
            byte[] buf = new byte[4096];
            PollFd pfd = new PollFd();
            pfd.fd = mMaster;
            pfd.events = POLLIN;
            while (mRunning)
            {
                pfd.revents = 0;
                if (poll(ref pfd, 1, 100) > 0 && (pfd.revents & POLLIN) != 0)
                {
                    Int32 n = (Int32)read(mMaster, buf, (IntPtr)buf.Length);
                    if (n > 0)
                    {
                        lock (mQueue)
                        {
                            for (Int32 i = 0; i < n; i++)
                            {
                                mQueue.Enqueue(buf[i]);
                            }
                        }
                        if (OnRxChar != null)
                        {
                            OnRxChar();
                        }
                    }
                }
                CheckLineSettings();
            }
        }

        //检查串口程序是否修改了波特率、数据位、停止位或校验位
        private void CheckLineSettings()
        {
            if (tcgetattr(mSlave, mTermios) != 0)
            {
                return;
            }
            UInt32 cflag = BitConverter.ToUInt32(mTermios, CFLAG_OFFSET);
            if (cflag == mLastCflag)
            {
                return;
            }
            mLastCflag = cflag;
            UInt32 speed = cfgetospeed(mTermios);
            if (speed < mLowRates.Length)
            {
                speed = mLowRates[speed];
            }
            else if (speed > 0x1000 && speed <= 0x1000 + mHighRates.Length)
            {
                speed = mHighRates[speed - 0x1001];
            }
            if (OnBaudRate != null)
            {
                OnBaudRate(speed);
            }
            if (OnDataBits != null)
            {
                OnDataBits((FTVSPCDataBits)(5 + ((cflag & CSIZE) >> 4)));
            }
            if (OnStopBits != null)
            {
                OnStopBits(((cflag & CSTOPB) != 0) ? FTVSPCStopBits.FTVSPC_STOPBITS_TWO : FTVSPCStopBits.FTVSPC_STOPBITS_ZERO);
            }
            if (OnParity != null)
            {
                if ((cflag & PARENB) == 0)
                {
                    OnParity(FTVSPCParity.FTVSPC_PARITY_NONE);
                }
                else
                {
                    OnParity(((cflag & PARODD) != 0) ? FTVSPCParity.FTVSPC_PARITY_ODD : FTVSPCParity.FTVSPC_PARITY_EVEN);
                }
            }
        }
    }
}
