using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Net.Sockets;
using System.IO.Ports;
using System.Runtime.InteropServices;
using wyVspc;
using wyXML;
using wyLog;
using Microsoft.Win32;
using FabulaTech.VSPC;
using wyUpgrade;
using System.Net.NetworkInformation;

namespace gwServer
{
    public enum InterfaceType : int
    {
        IF_ETH = 0,
        IF_RS485 = 1,
        IF_RS232 = 2,
        IF_UNKNOWN = 3
    }
    // 网关的状态
    public enum gatewayState : int
    {
        STATE_OFFLINE = 0,
        STATE_ONLINE = 1
    }
    //定义数据转移的类型
    public enum transfType : int
    {
        ADD_GATEWAY = 0,
        EDIT_GATEWAY,
        EDIT_INTERFACE,
    }


    //定义与客户端通讯的数据结构体
    /***********************与客户端通讯的数据格式*************************/
    //定义数据消息类型枚举变量
    public enum MSG_TYPE_EN : int
    {
        //网关主动发送报负载为GatewayInfo结构体
        MSG_ONLINE=0,
        //客户端发来的保活心跳包
        MSG_KEEP_ALIVE,
        //客户端主动发送的485数据
        MSG_DATA_UART_485,
        //客户端主动发送的232数据
        MSG_DATA_UART_232,
        //客户端主动发送的TCP数据
        MSG_DATA_TCP,
        //消息类型的总数
        MSG_TOTAL
    }
    //以太网相应消息的错误码
    public enum MSG_ERROR_CODE_EN:int
    {
        //回复成功
        MSG_OK=0,
        //回复失败(300ms内没有应答)
        MSG_ERROR,
        //回复失败(版本错误)
        MSG_ERROR_VERSION
    }
    /*==============消息通讯头结构体====================*/
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MSG_HEAD_ST
    {
        //协议版本
        [MarshalAs(UnmanagedType.U1)]
        public byte verCode;
        //消息类型（0：上线 1：保活 2：485数据 3：232数据 4：TCP数据）
        [MarshalAs(UnmanagedType.U1)]
        public byte msgType;
    }
    //定义网关发送给上位机的数据格式
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MSG_ONLINE_ST
    {
        [MarshalAs(UnmanagedType.Struct)]
        public MSG_HEAD_ST head;
        //硬件版本号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] devVer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] devSN;
        //0保留1字节0-表示ip，1-表示dhcp
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] devIp;
    }
    //定义PC发送给网关的心跳保活数据格式
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MSG_KEEP_ALIVE_ST
    {
        [MarshalAs(UnmanagedType.Struct)]
        public MSG_HEAD_ST head;
    }

    //以太网数据回复消息结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MSG_RESP_ST
    {
        [MarshalAs(UnmanagedType.Struct)]
        public MSG_HEAD_ST head;
        [MarshalAs(UnmanagedType.U1)]   //单字节
        public byte errorCode;
    }
    //定义与客室端通讯的数据格式
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MSG_DATA_ST
    {
        [MarshalAs(UnmanagedType.Struct)]
        public MSG_HEAD_ST head;
        [MarshalAs(UnmanagedType.U2)]   //双字节
        public ushort dataLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2000)]
        public byte[] data;
    }
    //定义与客户端通讯协议头格式结束
    /*************************与客户端通讯的数据格式结束*******************************/

    //网关服务的主窗口
    public partial class Main : Form, IMessageFilter
    {
        //已启动的实例收到后显示窗口的线程消息
        private const Int32 WM_SHOWMSG = 0xB0B0;
        //网关列表文件
        private String mXmlFile;
        //网关列表的读写对象
        private XML mXml;
        //网关列表，含gateway表和interface表
        private DataSet mDataSet;
        internal DataTable mGatewayDT;
        internal DataTable mInterfaceDT;
        //网关序列号与GatewayInfo对象的对应表
        internal Dictionary<String, GatewayInfo> mGatewayList;
        //虚拟串口管理对象
        private vspcCtrl mVspcCtrl;
        //日志文件
        private Log mLog;

        public Main(String[] args)
        {
            InitializeComponent();
            mLog = new Log(Path.Combine(Application.StartupPath, "log"), LogType.Daily);
            //加载网关列表，缺少的表按字段创建
            mXml = new XML();
            mXmlFile = Path.Combine(Application.StartupPath, "gwServer.xml");
            mDataSet = mXml.ConvertXMLFileToDataSet(mXmlFile, "gwServer");
            if (!mDataSet.Tables.Contains("gateway"))
            {
                DataTable gwDT = new DataTable("gateway");
                mXml.CreateGatewayDataTable(ref gwDT);
                mDataSet.Tables.Add(gwDT);
            }
            if (!mDataSet.Tables.Contains("interface"))
            {
                DataTable ifDT = new DataTable("interface");
                mXml.CreateInterfaceDataTable(ref ifDT);
                mDataSet.Tables.Add(ifDT);
            }
            mGatewayDT = mDataSet.Tables["gateway"];
            mInterfaceDT = mDataSet.Tables["interface"];
            //启动时所有网关都不在线，收发计数清零
            mGatewayList = new Dictionary<String, GatewayInfo>();
            foreach (DataRow row in mGatewayDT.Rows)
            {
                row["state"] = ((Int32)gatewayState.STATE_OFFLINE).ToString();
                row["Tx"] = "0";
                row["Rx"] = "0";
                String sn = row["SN"].ToString();
                mGatewayList[sn] = new GatewayInfo(sn, this, null);
            }
            dgvGateway.DataSource = mGatewayDT;
            dgvInterface.DataSource = mInterfaceDT;

            //为设置了COM口名称的RS485/RS232接口创建虚拟串口
            mVspcCtrl = new vspcCtrl();
            if (mVspcCtrl.mNoDriver)
            {
                AppendLog("没有找到虚拟串口驱动，不创建虚拟串口", MsgType.Error);
            }
            else
            {
                foreach (DataRow row in mInterfaceDT.Rows)
                {
                    GatewayInfo gw;
                    if (mGatewayList.TryGetValue(row["gwSN"].ToString(), out gw))
                    {
                        CreatePort(gw.ifList[Int32.Parse(row["type"].ToString())], row["com"].ToString());
                    }
                }
            }
            Application.AddMessageFilter(this);
            AppendLog("网关服务启动，共" + mGatewayList.Count + "个网关");
        }

        //为RS485/RS232接口创建名为com的虚拟串口
        private void CreatePort(InterfaceInfo info, String com)
        {
            if ((info.vCom != null) && (com != ""))
            {
                info.isReady = info.vCom.vspc_create(mVspcCtrl.mCtrl, com);
                info.comName = com;
            }
        }

        //在日志框和日志文件中记录一条日志，可在任意线程调用
        public void AppendLog(String msg, MsgType type = MsgType.Information)
        {
            mLog.WriteLog(type, msg);
            String line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine;
            RunOnUi(delegate { txtLog.AppendText(line); });
        }

        //在窗口线程执行，窗口已关闭时不再执行
        private void RunOnUi(MethodInvoker action)
        {
            if (!InvokeRequired)
            {
                action();
                return;
            }
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        //另一个实例启动时发来的消息：显示并激活窗口
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_SHOWMSG)
            {
                return false;
            }
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            return true;
        }

        private void tsbExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        //关闭窗口：删除所有虚拟串口，保存网关列表
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            foreach (GatewayInfo gw in mGatewayList.Values)
            {
                foreach (InterfaceInfo info in gw.ifList)
                {
                    if (info.vCom != null)
                    {
                        info.vCom.vspc_delete(mVspcCtrl.mCtrl);
                    }
                }
            }
            Application.RemoveMessageFilter(this);
            mXml.ConverDataSetToXMLFile(mDataSet, mXmlFile);
            AppendLog("网关服务退出");
        }
    }

    //定义转发数据的回调函数指针类型
    public delegate void TransfDelegate(transfType type, String[] values);
}
