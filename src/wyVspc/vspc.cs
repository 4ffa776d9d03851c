/*
 * Wraps one FTVSPC virtual serial port for a gateway serial interface. vspc_create registers the
 * named port with the control object and attaches this wrapper's port object. From then on, bytes
 * a COM application writes arrive through OnRxChar, are drained into a buffer and passed with the
 * gateway SN and interface index to the receive callback. vspc_OnSend writes gateway data for the
 * application to read. Line settings are stored in uartCfg as enum indexes, and an empty PortName
 * marks a wrapper with no attached port.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Windows.Forms;
using gwServer;
using FabulaTech.VSPC;

namespace wyVspc
{
    /*************定义COM口通讯状态结构体*******************/
    //定义波特率枚举类型
    public enum vspcBaudRate:int
    {
        /// <summary>
        /// Indexes 0 to 7 stand for the eight supported rates in ascending order; vspc_OnBaudRate
        /// maps any other rate to 8.
        /// </summary>
        VSPC_BAUD_RATE_1200=0,
        VSPC_BAUD_RATE_2400,
        VSPC_BAUD_RATE_4800,
        VSPC_BAUD_RATE_9600,
        VSPC_BAUD_RATE_19200,
        VSPC_BAUD_RATE_38400,
        VSPC_BAUD_RATE_57600,
        VSPC_BAUD_RATE_115200,
        VSPC_BAUD_RATE_UNKNOWN,
    }
    //定义数据位枚举类型
    public enum vspcDataBits : int
    {
        /// <summary>
        /// Only 7 and 8 data bits are distinguished; anything else is 2.
        /// </summary>
        VSPC_DATA_BITS_7 = 0,
        VSPC_DATA_BITS_8,
        VSPC_DATA_BITS_UNKNOWN,
    }
    //定义停止位枚举类型
    public enum vspcStopBits : int
    {
        VSPC_STOP_BIT_ONE = 0,
        VSPC_STOP_BIT_TWO,
        VSPC_STOP_BIT_UNKNOWN,
    }
    //定义校验位枚举类型
    public enum vspcParity : int
    {
        /// <summary>
        /// Parities other than none, odd and even map to UNKNOWN (3).
        /// </summary>
        VSPC_PARITY_NO = 0,
        VSPC_PARITY_ODD,
        VSPC_PARITY_EVEN,
        VSPC_PARITY_UNKNOWN,
    }

    //定义虚拟串口通讯状态结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UART_CONFIG_ST
    {
        //需要进行8位整理
        [MarshalAs(UnmanagedType.U1)]
        public byte baudRate;
        /// <summary>
        /// Four one-byte fields packed into 4 bytes, each holding an index from the enums above
        /// rather than the raw setting.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte dataBits;
        [MarshalAs(UnmanagedType.U1)]
        public byte stopBits;
        [MarshalAs(UnmanagedType.U1)]
        public byte parity;
    }
    /**********************************************************/

    //定义虚拟串口接收网关数据的回调函数
    public delegate bool VspcRecvCallBack(String gwSn, Int32 ifType, byte[] recvData, Int32 dataLen);

    /*************定义虚拟串口类***************/
    public class vspc
    {
        //虚拟串口对象
        public FabulaTech.VSPC.FTVSPCPort mVspcPort;
        //虚拟串口通讯状态变量
        public UART_CONFIG_ST uartCfg;
        //虚拟串口的数据接收缓存区
        public byte[] mRecvBuf;
        //虚拟串口对应的网关的序列号
        public String mGatewaySn;
        //虚拟串口对应网关的接口类型
        public Int32 mIfType;
        //虚拟串口的接收数据回调函数
        public VspcRecvCallBack mRecvCb;
        //需要使用虚拟串口的网关服务类主对象
        public gwServer.Main mMainObj;

        //构造函数,实例化vspc对象时，需要给出网关服务类的主对象
        public vspc(gwServer.Main obj, VspcRecvCallBack recvCb, String gwSn, Int32 ifType)
        {
            //保存网关服务类的主对象
            this.mMainObj = obj;
            //为数组分配内存
            this.mRecvBuf = new byte[2048];
            //保存虚拟串口的接收数据回调函数
            this.mRecvCb = recvCb;
            //保存该虚拟串口对应的网关的序列号
            this.mGatewaySn = gwSn;
            //保存该虚拟串口对应网关的接口类型
            this.mIfType = ifType;
            //初始化虚拟串口
            this.vspc_portInit();
        }

        //初始化虚拟串口
        private void vspc_portInit()
        {
            //实例化虚拟串口对象
            this.mVspcPort = new FabulaTech.VSPC.FTVSPCPort();
            /* =============设置虚拟串口的属性=============*/
            //BitrateEmulation    波特率仿真
            this.mVspcPort.BitrateEmulation = false;
            //Break               中断
            this.mVspcPort.Break = false;
            //CTS                 发送清除
            this.mVspcPort.Cts = false;
            //DCD                 数据载波检测信号
            this.mVspcPort.Dcd = false;
            //DSR                 数据装置（数字模拟信号）
            this.mVspcPort.Dsr = false;
            //Framing             缓存
            this.mVspcPort.Framing = false;
            //Overrun             超支
            this.mVspcPort.Overrun = false;
            //Parity              奇偶地址
            this.mVspcPort.Parity = false;
            //Permanent           永久
            this.mVspcPort.Permanent = false;
            //PortName            端口号
            this.mVspcPort.PortName = "";
            //QueryOpen           查询-打开
            this.mVspcPort.QueryOpen = false;
            //Ring                提示
            this.mVspcPort.Ring = false;
            /* =============设置虚拟串口的事件=============*/
            //OnOpen              打开
            this.mVspcPort.OnOpen += new FTVSPCPort._ONOPEN(this.vspc_OnOpen);
            //OnClose             关闭
            this.mVspcPort.OnClose += new FTVSPCPort._ONCLOSE(vspc_OnClose);
            //OnRts               请求发送
            this.mVspcPort.OnRts += new FTVSPCPort._ONRTS(vspc_OnRts);
            //OnBaudRate          波特率
            this.mVspcPort.OnBaudRate += new FTVSPCPort._ONBAUDRATE(vspc_OnBaudRate);
            //OnDataBits          数据位
            this.mVspcPort.OnDataBits += new FTVSPCPort._ONDATABITS(vspc_OnDataBits);
            //OnParity            奇偶地址
            this.mVspcPort.OnParity += new FTVSPCPort._ONPARITY(vspc_OnParity);
            //OnStopBits          停止位
            this.mVspcPort.OnStopBits += new FTVSPCPort._ONSTOPBITS(vspc_OnStopBits);
            //OnRxChar            接收字符
            this.mVspcPort.OnRxChar += new FTVSPCPort._ONRXCHAR(vspc_OnRxChar);
        }
        //打开虚拟串口
        private void vspc_OnOpen(uint pid, string Path)
        {

        }
        //关闭串口
        private void vspc_OnClose()
        {

        }
        //设置串口的RTS事件
        private void vspc_OnRts(bool flag)
        {

        }
        //设置串口的波特率
        private void vspc_OnBaudRate(uint baudRate)
        {
            //更新波特率信息
            switch (baudRate)
            {
                // Example: 9600 stores 3 (VSPC_BAUD_RATE_9600), while a rate such as 14400 reaches
                // default and stores 8.
                case 1200:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_1200);
                        break;
                    }
                case 2400:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_2400);
                        break;
                    }
                case 4800:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_4800);
                        break;
                    }
                case 9600:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_9600);
                        break;
                    }
                case 19200:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_19200);
                        break;
                    }
                case 38400:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_38400);
                        break;
                    }
                case 57600:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_57600);
                        break;
                    }
                case 115200:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_115200);
                        break;
                    }
                default:
                    {
                        uartCfg.baudRate = (byte)(vspcBaudRate.VSPC_BAUD_RATE_UNKNOWN);
                        break;
                    }
            }
        }
        //设置串口的数据位
        private void vspc_OnDataBits(FabulaTech.VSPC.FTVSPCDataBits dataBits)
        {
            // Stores 0 for 7 bits, 1 for 8 bits, and 2 for any other value.
            switch (dataBits)
            {
                case FabulaTech.VSPC.FTVSPCDataBits.FTVSPC_DATABITS_7:
                    {
                        uartCfg.dataBits = (byte)(vspcDataBits.VSPC_DATA_BITS_7);
                        break;
                    }
                case FabulaTech.VSPC.FTVSPCDataBits.FTVSPC_DATABITS_8:
                    {
                        uartCfg.dataBits = (byte)(vspcDataBits.VSPC_DATA_BITS_8);
                        break;
                    }
                default:
                    {
                        uartCfg.dataBits = (byte)(vspcDataBits.VSPC_DATA_BITS_UNKNOWN);
                        break;
                    }
            }
        }
        //设置串口的停止位
        private void vspc_OnStopBits(FabulaTech.VSPC.FTVSPCStopBits stopBits)
        {
            switch (stopBits)
            {
                case FabulaTech.VSPC.FTVSPCStopBits.FTVSPC_STOPBITS_ZERO:
                    {
                        uartCfg.stopBits = (byte)(vspcStopBits.VSPC_STOP_BIT_ONE);
                        break;
                    }
                case FabulaTech.VSPC.FTVSPCStopBits.FTVSPC_STOPBITS_TWO:
                    {
                        uartCfg.stopBits = (byte)(vspcStopBits.VSPC_STOP_BIT_TWO);
                        break;
                    }
                case FabulaTech.VSPC.FTVSPCStopBits.FTVSPC_STOPBITS_ONE:
                default:
                    {
                        uartCfg.stopBits = (byte)(vspcStopBits.VSPC_STOP_BIT_UNKNOWN);
                        break;
                    }
            }
        }
        //设置串口的校验位
        private void vspc_OnParity(FabulaTech.VSPC.FTVSPCParity parity)
        {
            // Stores 0, 1 or 2 for none, odd or even, and 3 for any other parity.
            switch (parity)
            {
                case FabulaTech.VSPC.FTVSPCParity.FTVSPC_PARITY_NONE:
                    {
                        uartCfg.parity = (byte)(vspcParity.VSPC_PARITY_NO);
                        break;
                    }
                case FabulaTech.VSPC.FTVSPCParity.FTVSPC_PARITY_ODD:
                    {
                        uartCfg.parity = (byte)(vspcParity.VSPC_PARITY_ODD);
                        break;
                    }
                case FabulaTech.VSPC.FTVSPCParity.FTVSPC_PARITY_EVEN:
                    {
                        uartCfg.parity = (byte)(vspcParity.VSPC_PARITY_EVEN);
                        break;
                    }
                default:
                    {
                        uartCfg.parity = (byte)(vspcParity.VSPC_PARITY_UNKNOWN);
                        break;
                    }
            }
        }

        //接收串口数据
        private void vspc_OnRxChar()
        {
            //定义一次接收到的数据量
            Int32 totalRecvLen=0;
            //临时接收数据
            Int32 tmpRecvLen=0;
            // The input queue is drained in passes until it reports 0 bytes or a read returns
            // nothing, so bytes that arrive during a read are taken in the same event. The
            // callback then gets the whole buffer and the count once. It has to copy what it
            // needs, because the next event overwrites the buffer.
            do
            {
                //获取缓冲区的数据量
                Int32 toRecvLen = (Int32)mVspcPort.InQueueBytes;
                //若缓存区中没有数据则退出
                if (0 == toRecvLen)
                {
                    break;
                }
                //分配存储缓冲区
                byte[] tmpRecvBuf = new byte[toRecvLen];
                // Only the count ReadArray returns is copied, and a count of zero ends the loop.
                tmpRecvLen = (Int32)mVspcPort.ReadArray(ref tmpRecvBuf, (UInt32)(toRecvLen));
                //转存数据
                if (tmpRecvLen > 0)
                {
                    //缓存区不够时扩大，不丢弃数据
                    if (totalRecvLen + tmpRecvLen > mRecvBuf.Length)
                    {
                        // Example: with the initial 2048-byte buffer, passes of 2000 and 1000
                        // bytes grow it to 3000. The buffer never shrinks, so later events reuse
                        // the larger array.
                        Array.Resize(ref mRecvBuf, totalRecvLen + tmpRecvLen);
                    }
                    Array.Copy(tmpRecvBuf, 0, mRecvBuf, totalRecvLen, tmpRecvLen);
                    totalRecvLen += tmpRecvLen;
                }
            } while (tmpRecvLen > 0);

            //检查是否接收到了数据
            if ((totalRecvLen > 0) && (this.mRecvCb != null))
            {
                //回调数据解析函数
                this.mRecvCb(this.mGatewaySn, this.mIfType, this.mRecvBuf, totalRecvLen);
            }
        }
        //发送串口数据
        public void vspc_OnSend(byte[] data, Int32 len)
        {
            // Writes gateway data into the port for the COM application. len can be smaller than
            // data.Length, for example 120 bytes of Main's 2000-byte frame array.
            mVspcPort.WriteArray(data, (UInt32)(len));
        }

        //获取空闲端口
        private String vspc_getFreePort()
        {
            String[] comList = SerialPort.GetPortNames();
            String comNum = "COM1";
            bool flag = true;
            for (int i = 1; i < 255; i ++)
            {
                comNum = "COM" + i.ToString();
                flag = true;
                foreach (String port in comList)
                {
                    if (comNum.Equals(port))
                    {
                        flag = false;
                        break;
                    }
                }
                if(flag == true)
                {
                    break;
                } 
            }
            return comNum;
        }

        //创建VSPC服务
        public bool vspc_create(FTVSPCControl vspcCtrl, String defName = "")
        {
            //端口名称
            String portName = defName;

            // An empty name means no port: the wrapper stays detached and false is returned.
            if (portName == "")
            {
                return false;
            }
            else
            {
                //创建端口条目
                try
                {
                    // Registers the name with the driver first; the port object is attached to it
                    // afterwards.
                    vspcCtrl.CreatePort(portName);
                }
                catch (System.Exception e)
                {
                    // A name that already exists as a non-permanent port is reused rather than
                    // treated as a failure. Any other error is logged and returns false.
                    if (vspcCtrl.GetLastError() != FTVSPCErrorCode.FTVSPC_ALREADY_EXIST_BUT_NOT_PERMANENT)
                    {
                        mMainObj.AppendLog("创建【"+defName+"】失败："+e.Message);
                        return false;
                    }
                }

                //设置端口名称
                mVspcPort.PortName = portName;
                //连接虚拟端口
                try
                {
                    // Attach connects this port object to the named port so that its events fire.
                    mVspcPort.Attach();
                }
                catch (System.Exception e)
                {
                    mMainObj.AppendLog("附着【"+defName+"】失败："+e.Message);
                    // Clearing the name makes a later vspc_delete return at once instead of
                    // detaching a port that was never attached.
                    mVspcPort.PortName = "";
                    return false;
                }
                return true;
            }
        }

        //删除VSP服务
        public bool vspc_delete(FTVSPCControl vspcCtrl)
        {
            //保存当前端口名称
            String portName = mVspcPort.PortName;

            //若连接虚拟端口为空，则什么都不做
            if (portName.Length == 0)
            {
                // Nothing is attached, because the port was never created or creation failed, so
                // there is nothing to remove and this counts as success.
                return true;
            }

            //断开虚拟端口
            mVspcPort.Detach();
            //清空端口名称
            mVspcPort.PortName = "";
            //删除端口
            try
            {
                // Detaching and clearing the name already happened, so the wrapper reports no port
                // even if removal fails.
                vspcCtrl.RemovePort(portName);
            }
            catch(System.Exception e)
            {
                // FTVSPC_ALREADY_OPENED_EXCL means an application still has the port open. Only
                // the log text differs; both branches return false.
                if (vspcCtrl.GetLastError() != FTVSPCErrorCode.FTVSPC_ALREADY_OPENED_EXCL)
                {
                    mMainObj.AppendLog("删除【"+portName+"】失败："+e.Message);
                    return false;
                }
                else
                {
                    mMainObj.AppendLog("删除【" + portName + "】失败：该端口将在使用它的应用关闭后删除");
                    return false;
                }
            }
            return true;
        }
    }

}
