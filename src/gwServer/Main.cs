/*
 * Runs the gateway server window. At startup it loads the gateway and interface tables from an XML
 * file, creates a virtual COM port for each serial interface that has a COM name, and listens for
 * gateway TCP connections, reading each on its own background thread. Frames are packed structs
 * marshalled to and from bytes. Serial data from a gateway goes to the matching virtual port, and
 * bytes an application writes to that port are framed and sent over the gateway's current
 * connection. Reader, port and window threads share mGatewayList and mClients, and table and
 * log-box changes are passed to the window thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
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
using gwServer.Properties;

namespace gwServer
{
    /// <summary>
    /// The values double as indexes into GatewayInfo.ifList and as the text of the interface
    /// table's type column. IF_UNKNOWN (3) is the count of real interfaces, not a usable type.
    /// </summary>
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
        /// <summary>
        /// With Pack = 1 the frame is 2 + 8 + 20 + 20 = 50 bytes, which is how many bytes
        /// GatewayThread reads for an online message.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)]
        public MSG_HEAD_ST head;
        //硬件版本号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] devVer;
        /// <summary>
        /// The serial number is ASCII padded with trailing NUL bytes, which GatewayOnline trims.
        /// </summary>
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
        /// <summary>
        /// This frame is only the 2-byte header. The server answers each keep-alive with a header
        /// carrying its own VER_CODE.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)]
        public MSG_HEAD_ST head;
    }

    //以太网数据回复消息结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MSG_RESP_ST
    {
        /// <summary>
        /// The reply to an online message is 3 bytes: the header plus one MSG_ERROR_CODE_EN value.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)]
        public MSG_HEAD_ST head;
        [MarshalAs(UnmanagedType.U1)]   //单字节
        public byte errorCode;
    }
    //定义与客户端通讯的数据格式
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MSG_DATA_ST
    {
        [MarshalAs(UnmanagedType.Struct)]
        public MSG_HEAD_ST head;
        /// <summary>
        /// The payload length is marshalled in the host's native byte order with no conversion. A
        /// value above MAX_DATA_LEN makes GatewayThread drop the connection.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]   //双字节
        public ushort dataLen;
        /// <summary>
        /// With this fixed 2000-byte array the struct is 2004 bytes. Only the first dataLen bytes
        /// of data are read or sent.
        /// </summary>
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
        /// <summary>
        /// Both tables are bound to the grids, and other threads change them only through RunOnUi.
        /// </summary>
        internal DataTable mGatewayDT;
        internal DataTable mInterfaceDT;
        //网关序列号与GatewayInfo对象的对应表
        internal Dictionary<String, GatewayInfo> mGatewayList;
        //虚拟串口管理对象
        private vspcCtrl mVspcCtrl;
        //日志文件
        private Log mLog;
        //协议版本
        private const byte VER_CODE = 1;
        //数据帧中数据的最大长度和数据之前的长度（消息头和dataLen）
        private const Int32 MAX_DATA_LEN = 2000;
        /// <summary>
        /// Offset of data in MSG_DATA_ST: the 2-byte header plus the 2-byte dataLen gives 4. That
        /// many bytes come before the payload, and the same 4 are added to dataLen when sending.
        /// </summary>
        private static readonly Int32 DATA_HEAD_LEN = Marshal.OffsetOf(typeof(MSG_DATA_ST), "data").ToInt32();
        //网关连接的监听对象
        private TcpListener mListener;
        //在线网关的序列号与其连接的对应表，和mGatewayList一起由lock (mGatewayList)保护
        private Dictionary<String, TcpClient> mClients = new Dictionary<String, TcpClient>();

        /// <summary>
        /// Throws IOException when the list file can't be loaded, so Program's Application.Run
        /// never gets a form. Tables and GatewayInfo objects are built before any port, and the
        /// listener and message filter come last, once every known serial number is in
        /// mGatewayList.
        /// </summary>
        public Main(String[] args)
        {
            InitializeComponent();
            //先在本线程创建窗口句柄，网关线程的日志和表格改动才能转到窗口线程
            CreateHandle();
            mLog = new Log(Path.Combine(Application.StartupPath, "log"), LogType.Daily);
            //加载网关列表，缺少的表按字段创建
            mXml = new XML();
            mXmlFile = Path.Combine(Application.StartupPath, "gwServer.xml");
            // Returns null when the file exists but can't be read, or when creating it fails. A
            // missing file is created with an empty gwServer root.
            mDataSet = mXml.ConvertXMLFileToDataSet(mXmlFile, "gwServer");
            //列表文件读取或创建失败时不启动，以免覆盖它
            if (mDataSet == null)
            {
                throw new IOException("网关列表" + mXmlFile + "读取或创建失败");
            }
            // The table is absent on first start, and whenever the saved file had no rows for it.
            // It is then built with the columns XML defines, including the auto-increment ID.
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
            // State and counters in the file are left over from the last run, so every row is
            // reset. The values are stored as text, like every field column.
            foreach (DataRow row in mGatewayDT.Rows)
            {
                row["state"] = ((Int32)gatewayState.STATE_OFFLINE).ToString();
                row["Tx"] = "0";
                row["Rx"] = "0";
                String sn = row["SN"].ToString();
                // Rows with the same SN collapse into one GatewayInfo, because the indexer
                // overwrites.
                mGatewayList[sn] = new GatewayInfo(sn, this, VspcRecvCallBack);
            }
            dgvGateway.DataSource = mGatewayDT;
            dgvInterface.DataSource = mInterfaceDT;

            //为设置了COM口名称的RS485/RS232接口创建虚拟串口
            mVspcCtrl = new vspcCtrl();
            if (mVspcCtrl.mNoDriver)
            {
                AppendLog("没有找到虚拟串口驱动，不创建虚拟串口", MsgType.Error);
            }
            // Interface rows whose gwSN has no gateway are skipped. The type column is parsed as
            // the ifList index (0 ETH, 1 RS485, 2 RS232), and ETH rows do nothing in CreatePort
            // because their vCom is null.
            foreach (DataRow row in mInterfaceDT.Rows)
            {
                GatewayInfo gw;
                if (mGatewayList.TryGetValue(row["gwSN"].ToString(), out gw))
                {
                    CreatePort(gw.ifList[Int32.Parse(row["type"].ToString())], row["com"].ToString());
                }
            }
            StartServer();
            // The filter lets the window thread see the thread message a second instance posts.
            // Such a message has no target window, so no window procedure would receive it.
            Application.AddMessageFilter(this);
            AppendLog("网关服务启动，共" + mGatewayList.Count + "个网关");
        }

        //有驱动时为RS485/RS232接口创建名为com的虚拟串口
        private void CreatePort(InterfaceInfo info, String com)
        {
            // All three conditions are needed: a wrapper (so not ETH), a name, and the driver.
            // isReady records whether the port was both created and attached, while comName is
            // recorded even when that fails.
            if ((info.vCom != null) && (com != "") && !mVspcCtrl.mNoDriver)
            {
                info.isReady = info.vCom.vspc_create(mVspcCtrl.mCtrl, com);
                info.comName = com;
            }
        }

        //删除网关的所有虚拟串口
        private void DeletePorts(GatewayInfo gw)
        {
            // Ports whose creation failed have an empty port name, so vspc_delete returns at once
            // for them.
            foreach (InterfaceInfo info in gw.ifList)
            {
                if (info.vCom != null)
                {
                    info.vCom.vspc_delete(mVspcCtrl.mCtrl);
                }
            }
        }

        //在日志框和日志文件中记录一条日志，可在任意线程调用
        public void AppendLog(String msg, MsgType type = MsgType.Information)
        {
            // The file write and the timestamp happen on the caller's thread; only the text box
            // update is moved to the window thread.
            mLog.WriteLog(type, msg);
            String line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine;
            RunOnUi(delegate { txtLog.AppendText(line); });
        }

        //在窗口线程执行，窗口已关闭时不再执行
        private void RunOnUi(MethodInvoker action)
        {
            // On the window thread the action runs at once. Otherwise BeginInvoke queues it
            // without waiting, so reader and port threads never block on the UI.
            if (!InvokeRequired)
            {
                action();
                return;
            }
            try
            {
                // Once the window handle is gone, BeginInvoke throws InvalidOperationException and
                // the update is dropped.
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /*************************网关服务*******************************/
        //在ServerPort上监听网关的连接，每个连接由自己的线程读取
        private void StartServer()
        {
            // If the port is in use or can't be bound, the server stays off with mListener null,
            // while the window and virtual ports keep working.
            try
            {
                mListener = new TcpListener(IPAddress.Any, Settings.Default.ServerPort);
                mListener.Start();
            }
            catch (SocketException e)
            {
                mListener = null;
                AppendLog("网关服务监听端口" + Settings.Default.ServerPort + "失败：" + e.Message, MsgType.Error);
                return;
            }
            // AcceptTcpClient blocks. Each accepted connection gets its own background reader, so
            // one slow gateway can't hold up the others.
            Thread acceptThread = new Thread(delegate ()
            {
                try
                {
                    // The loop ends only through an exception, for example the SocketException
                    // raised when Main_FormClosing calls mListener.Stop().
                    while (true)
                    {
                        TcpClient client = mListener.AcceptTcpClient();
                        Thread readThread = new Thread(delegate () { GatewayThread(client); });
                        readThread.IsBackground = true;
                        readThread.Start();
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            });
            // Background threads don't keep the process alive after the window closes.
            acceptThread.IsBackground = true;
            acceptThread.Start();
            AppendLog("网关服务监听端口" + Settings.Default.ServerPort);
        }

        //读取一个网关连接的消息，直到连接关闭、出错、60秒没有消息或协议错误
        private void GatewayThread(TcpClient client)
        {
            // gw stays null until an online message is accepted. Until then GatewayData drops any
            // data, and closing the connection runs no offline handling.
            GatewayInfo gw = null;
            String reason = "连接关闭";
            try
            {
                // A read that waits 60 s throws IOException, which ends the loop with its message
                // as the reason. Gateways therefore have to send something, such as keep-alives,
                // more often than that.
                client.ReceiveTimeout = 60000;
                NetworkStream stream = client.GetStream();
                byte[] head = new byte[Marshal.SizeOf(typeof(MSG_HEAD_ST))];
                // Each frame starts with the 2-byte header, and its type decides how many more
                // bytes belong to it. A clean close (Read returns 0) ends the loop with the
                // default reason.
                while (ReadFull(stream, head, 0, head.Length))
                {
                    MSG_TYPE_EN msgType = (MSG_TYPE_EN)BytesToStruct<MSG_HEAD_ST>(head).msgType;
                    if (msgType == MSG_TYPE_EN.MSG_ONLINE)
                    {
                        // The header already read is copied to the front so the whole 50-byte
                        // frame can be marshalled at once. The remaining 48 bytes are read after
                        // it.
                        byte[] frame = new byte[Marshal.SizeOf(typeof(MSG_ONLINE_ST))];
                        head.CopyTo(frame, 0);
                        if (!ReadFull(stream, frame, head.Length, frame.Length - head.Length))
                        {
                            break;
                        }
                        // A rejected online message ends the connection. A repeated accepted one
                        // on the same connection just refreshes gw.
                        GatewayInfo onlineGw = GatewayOnline(client, BytesToStruct<MSG_ONLINE_ST>(frame));
                        if (onlineGw == null)
                        {
                            break;
                        }
                        gw = onlineGw;
                    }
                    else if (msgType == MSG_TYPE_EN.MSG_KEEP_ALIVE)
                    {
                        MSG_KEEP_ALIVE_ST alive = new MSG_KEEP_ALIVE_ST();
                        alive.head.verCode = VER_CODE;
                        alive.head.msgType = (byte)MSG_TYPE_EN.MSG_KEEP_ALIVE;
                        // The reply goes through SendFrame, whose lock keeps it from interleaving
                        // with data frames a port callback sends on the same client.
                        SendFrame(client, StructToBytes(alive), Marshal.SizeOf(alive));
                    }
                    else if ((msgType > MSG_TYPE_EN.MSG_KEEP_ALIVE) && (msgType < MSG_TYPE_EN.MSG_TOTAL))
                    {
                        byte[] frame = new byte[Marshal.SizeOf(typeof(MSG_DATA_ST))];
                        head.CopyTo(frame, 0);
                        // Only the 2 bytes of dataLen are read at this point: DATA_HEAD_LEN 4
                        // minus the 2 header bytes already read.
                        if (!ReadFull(stream, frame, head.Length, DATA_HEAD_LEN - head.Length))
                        {
                            break;
                        }
                        MSG_DATA_ST data = BytesToStruct<MSG_DATA_ST>(frame);
                        // The length is checked before the payload is read, so the read can't
                        // overrun the 2000-byte data array.
                        if (data.dataLen > MAX_DATA_LEN)
                        {
                            AppendLog("协议错误：" + client.Client.RemoteEndPoint + "的数据长度" + data.dataLen + "超过" + MAX_DATA_LEN, MsgType.Error);
                            break;
                        }
                        // data.data is the 2000-byte array that BytesToStruct produced. Exactly
                        // dataLen bytes are read into its start, and a length of 0 reads nothing
                        // and still reaches GatewayData.
                        if (!ReadFull(stream, data.data, 0, data.dataLen))
                        {
                            break;
                        }
                        GatewayData(gw, msgType, data);
                    }
                    else
                    {
                        // An unknown type carries no known length, so the rest of the stream can't
                        // be split into frames and the connection is dropped.
                        AppendLog("协议错误：" + client.Client.RemoteEndPoint + "的消息类型" + (Int32)msgType + "未知", MsgType.Error);
                        break;
                    }
                }
            }
            catch (IOException e)
            {
                reason = e.Message;
            }
            catch (ObjectDisposedException e)
            {
                reason = e.Message;
            }
            // The connection is closed in every case. GatewayOffline then marks the gateway
            // offline only if this is still its current connection.
            client.Close();
            if (gw != null)
            {
                GatewayOffline(gw, client, reason);
            }
        }

        //处理上线消息：回复版本错误、未登记或成功，成功时返回该网关
        private GatewayInfo GatewayOnline(TcpClient client, MSG_ONLINE_ST online)
        {
            // Example: 20 SN bytes holding GW01 followed by 16 NULs give "GW01". devIp[0] is the
            // DHCP flag, so the address text starts at byte 1.
            String sn = Encoding.ASCII.GetString(online.devSN).TrimEnd('\0');
            String ip = Encoding.ASCII.GetString(online.devIp, 1, online.devIp.Length - 1).TrimEnd('\0');
            // The stored port is the gateway's TCP source port as seen here, not a value taken
            // from the message.
            Int32 port = ((IPEndPoint)client.Client.RemoteEndPoint).Port;
            GatewayInfo gw = null;
            TcpClient oldClient = null;
            MSG_RESP_ST resp = new MSG_RESP_ST();
            resp.head.verCode = VER_CODE;
            resp.head.msgType = (byte)MSG_TYPE_EN.MSG_ONLINE;
            resp.errorCode = (byte)MSG_ERROR_CODE_EN.MSG_OK;
            // The version is checked before the SN, so an unregistered gateway with a wrong
            // version gets MSG_ERROR_VERSION.
            lock (mGatewayList)
            {
                if (online.head.verCode != VER_CODE)
                {
                    resp.errorCode = (byte)MSG_ERROR_CODE_EN.MSG_ERROR_VERSION;
                }
                else if (!mGatewayList.TryGetValue(sn, out gw))
                {
                    resp.errorCode = (byte)MSG_ERROR_CODE_EN.MSG_ERROR;
                }
                else
                {
                    //同一网关的新连接代替旧连接
                    mClients.TryGetValue(sn, out oldClient);
                    // The mapping is replaced first, so when the old connection's thread reaches
                    // GatewayOffline it sees a different client and returns without marking the
                    // gateway offline.
                    mClients[sn] = client;
                    gw.isOnline = true;
                    gw.ip = ip;
                    gw.port = port;
                    InterfaceInfo eth = gw.ifList[(Int32)InterfaceType.IF_ETH];
                    eth.isReady = true;
                    eth.ip = ip;
                    eth.port = port;
                }
            }
            // The reply is sent outside the lock, for rejections too. The caller closes the
            // connection when null is returned.
            SendFrame(client, StructToBytes(resp), Marshal.SizeOf(resp));
            if (gw == null)
            {
                AppendLog("拒绝网关【" + sn + "】上线：" + ((resp.errorCode == (byte)MSG_ERROR_CODE_EN.MSG_ERROR) ? "序列号未登记" : "协议版本" + online.head.verCode + "错误"), MsgType.Warning);
                return null;
            }
            // Closing the old socket makes its reader thread's next read fail, so that thread
            // exits.
            if (oldClient != null)
            {
                oldClient.Close();
            }
            // This updates the bound tables on the window thread only. The file is rewritten by
            // the next edit or on exit.
            RunOnUi(delegate
            {
                mXml.UpdateNodeFromDataTable(ref mGatewayDT, new String[] { "SN" }, new String[] { sn }, new String[] { "state" }, new String[] { ((Int32)gatewayState.STATE_ONLINE).ToString() });
                mXml.UpdateNodeFromDataTable(ref mInterfaceDT, new String[] { "gwSN", "type" }, new String[] { sn, ((Int32)InterfaceType.IF_ETH).ToString() }, new String[] { "ip", "port" }, new String[] { ip, port.ToString() });
            });
            AppendLog("网关【" + sn + "】上线，IP：" + ip + ((online.devIp[0] == 1) ? "（DHCP）" : "（静态）") + "，端口：" + port, MsgType.Success);
            return gw;
        }

        //网关的连接断开：仍是它的当前连接时，置为离线
        private void GatewayOffline(GatewayInfo gw, TcpClient client, String reason)
        {
            // Only the connection currently mapped for this SN counts. A replaced or deleted
            // connection returns early, so its close is neither logged nor shown.
            lock (mGatewayList)
            {
                TcpClient current;
                if (!mClients.TryGetValue(gw.sn, out current) || (current != client))
                {
                    return;
                }
                mClients.Remove(gw.sn);
                gw.isOnline = false;
                // Only the Ethernet entry loses isReady. Serial interfaces keep their virtual
                // ports, and VspcRecvCallBack refuses data written to them while the gateway is
                // offline.
                gw.ifList[(Int32)InterfaceType.IF_ETH].isReady = false;
            }
            RunOnUi(delegate
            {
                mXml.UpdateNodeFromDataTable(ref mGatewayDT, new String[] { "SN" }, new String[] { gw.sn }, new String[] { "state" }, new String[] { ((Int32)gatewayState.STATE_OFFLINE).ToString() });
            });
            AppendLog("网关【" + gw.sn + "】离线：" + reason, MsgType.Warning);
        }

        //网关发来的数据写到对应接口的虚拟串口
        private void GatewayData(GatewayInfo gw, MSG_TYPE_EN msgType, MSG_DATA_ST data)
        {
            // MSG_DATA_TCP keeps IF_ETH, whose vCom is null, so such frames are logged and dropped
            // below.
            InterfaceType ifType = InterfaceType.IF_ETH;
            if (msgType == MSG_TYPE_EN.MSG_DATA_UART_485)
            {
                ifType = InterfaceType.IF_RS485;
            }
            else if (msgType == MSG_TYPE_EN.MSG_DATA_UART_232)
            {
                ifType = InterfaceType.IF_RS232;
            }
            // gw is null when data arrives before any accepted online message.
            InterfaceInfo info = (gw == null) ? null : gw.ifList[(Int32)ifType];
            if ((info == null) || !info.isReady || (info.vCom == null))
            {
                AppendLog("丢弃" + ((gw == null) ? "未上线网关" : "网关【" + gw.sn + "】") + "发给" + ifType + "的" + data.dataLen + "字节：接口没有可用的虚拟串口", MsgType.Warning);
                return;
            }
            // The bytes go into the virtual port, where the COM application reads them. Rx counts
            // bytes received from the gateway.
            info.vCom.vspc_OnSend(data.data, data.dataLen);
            AddCount(gw.sn, "Rx", data.dataLen);
        }

        //虚拟串口收到串口程序写的数据：网关在线时发给网关
        private bool VspcRecvCallBack(String gwSn, Int32 ifType, byte[] recvData, Int32 dataLen)
        {
            // The lock covers only the lookup. The send happens outside it, guarded by SendFrame's
            // own lock on the client.
            TcpClient client;
            lock (mGatewayList)
            {
                // When the gateway has no current connection, this returns false and nothing is
                // sent or counted.
                if (!mClients.TryGetValue(gwSn, out client))
                {
                    return false;
                }
            }
            MSG_DATA_ST data = new MSG_DATA_ST();
            data.head.verCode = VER_CODE;
            // Any interface other than RS485 is sent as 232 data; only the RS485 and RS232 entries
            // have virtual ports.
            data.head.msgType = (byte)((ifType == (Int32)InterfaceType.IF_RS485) ? MSG_TYPE_EN.MSG_DATA_UART_485 : MSG_TYPE_EN.MSG_DATA_UART_232);
            // The array is allocated at the full 2000 bytes that the struct's ByValArray declares
            // and is reused for each chunk.
            data.data = new byte[MAX_DATA_LEN];
            // Example: 4500 bytes go out as 2000, 2000 and 500 data bytes, written as frames of
            // 2004, 2004 and 504 bytes. A failed send stops the remaining chunks and leaves Tx
            // unchanged.
            for (Int32 done = 0; done < dataLen; done += data.dataLen)
            {
                data.dataLen = (ushort)Math.Min(dataLen - done, MAX_DATA_LEN);
                Array.Copy(recvData, done, data.data, 0, data.dataLen);
                if (!SendFrame(client, StructToBytes(data), DATA_HEAD_LEN + data.dataLen))
                {
                    return false;
                }
            }
            AddCount(gwSn, "Tx", dataLen);
            return true;
        }

        //在网关表中累加收发字节数
        private void AddCount(String sn, String field, Int32 len)
        {
            // This runs on the window thread because the table is bound to the grid, and every row
            // with the SN is updated. Example: Rx "1200" plus 300 gives "1500".
            RunOnUi(delegate
            {
                foreach (DataRow row in mGatewayDT.Rows)
                {
                    if (row["SN"].ToString() == sn)
                    {
                        row[field] = (Int64.Parse(row[field].ToString()) + len).ToString();
                    }
                }
            });
        }

        //向网关发送一帧的前len个字节
        private bool SendFrame(TcpClient client, byte[] frame, Int32 len)
        {
            // Returns false instead of throwing when the write fails, so callers just stop
            // sending.
            try
            {
                // The lock keeps each frame whole, because the reader thread and port callbacks
                // can write to the same client at the same time.
                lock (client)
                {
                    client.GetStream().Write(frame, 0, len);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        //读满count个字节，连接关闭时返回false
        private static bool ReadFull(NetworkStream stream, byte[] buf, Int32 offset, Int32 count)
        {
            // NetworkStream.Read may return fewer bytes than asked, so it loops until count is
            // filled, and 0 means the peer closed. Example: 48 bytes arriving as 30 then 18 take
            // two reads. Timeouts and socket errors throw rather than return false.
            while (count > 0)
            {
                Int32 len = stream.Read(buf, offset, count);
                if (len <= 0)
                {
                    return false;
                }
                offset += len;
                count -= len;
            }
            return true;
        }

        /// <summary>
        /// Copies a struct into its packed byte form through unmanaged memory. The length is the
        /// marshalled size, for example 3 for MSG_RESP_ST.
        /// </summary>
        private static byte[] StructToBytes<T>(T obj)
        {
            Int32 size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(obj, ptr, false);
            Marshal.Copy(ptr, bytes, 0, size);
            Marshal.FreeHGlobal(ptr);
            return bytes;
        }

        /// <summary>
        /// Pins the array and marshals a struct from its start. The array must be at least the
        /// struct's size, which is why callers pass full-size frames even when only a prefix was
        /// read.
        /// </summary>
        private static T BytesToStruct<T>(byte[] bytes)
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            T obj = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return obj;
        }

        /*************************网关列表的编辑*******************************/
        //EditForm确定后转来的数据：添加网关、修改网关名称、修改接口名称和COM口
        public void TransfData(transfType type, String[] values)
        {
            // Layout of values: ADD_GATEWAY and EDIT_GATEWAY pass {name, SN}, and EDIT_INTERFACE
            // passes {gwSN, type, name, com}, as the grid handlers build them.
            if (type == transfType.ADD_GATEWAY)
            {
                Boolean listed;
                // The check and the add share the lock because reader threads look up mGatewayList
                // at the same time.
                lock (mGatewayList)
                {
                    listed = mGatewayList.ContainsKey(values[1]);
                    if (!listed)
                    {
                        mGatewayList.Add(values[1], new GatewayInfo(values[1], this, VspcRecvCallBack));
                    }
                }
                if (listed)
                {
                    AppendLog("网关【" + values[1] + "】已存在，不能重复添加", MsgType.Warning);
                    return;
                }
                // The values follow XML's gateway field order: name, SN, state, Tx, Rx.
                mXml.AddGatewayToDataTable(ref mGatewayDT, new String[] { values[0], values[1], ((Int32)gatewayState.STATE_OFFLINE).ToString(), "0", "0" });
                //接口名称初始为类型名去掉"IF_"：ETH、RS485、RS232
                for (Int32 i = 0; i < (Int32)InterfaceType.IF_UNKNOWN; i++)
                {
                    // Each row carries gwSN, the type index, the name, and empty com, ip and port.
                    // No virtual port exists until a COM name is set through EDIT_INTERFACE.
                    mXml.AddInterfaceToDataTable(ref mInterfaceDT, new String[] { values[1], i.ToString(), ((InterfaceType)i).ToString().Substring(3), "", "", "" });
                }
                AppendLog("添加网关【" + values[1] + "】");
            }
            else if (type == transfType.EDIT_GATEWAY)
            {
                // Only the name column changes. The SN is the row selector and stays as it is.
                mXml.UpdateNodeFromDataTable(ref mGatewayDT, new String[] { "SN" }, new String[] { values[1] }, new String[] { "name" }, new String[] { values[0] });
            }
            else
            {
                //RS485/RS232接口的COM口名称改变时删除旧的虚拟串口、创建新的；以太网接口没有COM口
                InterfaceInfo info = mGatewayList[values[0]].ifList[Int32.Parse(values[1])];
                // ETH has no wrapper, so any COM name given for it is stored as empty.
                String com = (info.vCom == null) ? "" : values[3];
                // An unchanged name keeps the existing port. A new empty name only deletes the old
                // port, because CreatePort ignores empty names.
                if ((info.vCom != null) && (com != info.comName))
                {
                    info.vCom.vspc_delete(mVspcCtrl.mCtrl);
                    info.isReady = false;
                    info.comName = "";
                    CreatePort(info, com);
                }
                // The table stores the requested COM name even if creating the port failed;
                // isReady reflects the real result.
                mXml.UpdateNodeFromDataTable(ref mInterfaceDT, new String[] { "gwSN", "type" }, new String[] { values[0], values[1] }, new String[] { "name", "com" }, new String[] { values[2], com });
            }
            // Every branch that reaches this line saves the whole DataSet. The duplicate-add case
            // returned earlier without saving.
            mXml.ConverDataSetToXMLFile(mDataSet, mXmlFile);
        }

        private void tsbAdd_Click(object sender, EventArgs e)
        {
            // ShowDialog blocks until the form closes, and EditForm hands its result back through
            // the TransfData delegate.
            new EditForm(transfType.ADD_GATEWAY, new String[] { "", "" }, TransfData).ShowDialog(this);
        }

        private void tsmiEdit_Click(object sender, EventArgs e)
        {
            // CurrentRow is null when the grid is empty.
            DataGridViewRow row = dgvGateway.CurrentRow;
            if (row != null)
            {
                new EditForm(transfType.EDIT_GATEWAY, new String[] { row.Cells["name"].Value.ToString(), row.Cells["SN"].Value.ToString() }, TransfData).ShowDialog(this);
            }
        }

        private void dgvInterface_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0)
            {
                DataGridViewCellCollection cells = dgvInterface.Rows[e.RowIndex].Cells;
                // gwSN and type identify both the table row and the ifList entry when the result
                // comes back.
                new EditForm(transfType.EDIT_INTERFACE, new String[] { cells["gwSN"].Value.ToString(), cells["type"].Value.ToString(), cells["name"].Value.ToString(), cells["com"].Value.ToString() }, TransfData).ShowDialog(this);
            }
        }

        //删除网关：关闭它的连接，删除它的虚拟串口、列表中的行和GatewayInfo
        private void tsmiDelete_Click(object sender, EventArgs e)
        {
            if (dgvGateway.CurrentRow == null)
            {
                return;
            }
            String sn = dgvGateway.CurrentRow.Cells["SN"].Value.ToString();
            GatewayInfo gw;
            TcpClient client;
            // The SN is removed from mClients before the socket is closed, so the reader's
            // GatewayOffline finds no entry and logs nothing. Dropping the GatewayInfo makes later
            // online attempts from this SN be refused.
            lock (mGatewayList)
            {
                if (mClients.TryGetValue(sn, out client))
                {
                    mClients.Remove(sn);
                    client.Close();
                }
                mGatewayList.TryGetValue(sn, out gw);
                mGatewayList.Remove(sn);
            }
            if (gw != null)
            {
                // gw is null if the SN had no GatewayInfo, and ports are deleted outside the lock.
                DeletePorts(gw);
            }
            mXml.DeleteGatewayFromDataTable(ref mGatewayDT, sn);
            // All interface rows for the SN are removed along with it, and then the file is
            // rewritten.
            mXml.DeleteNodeFromDataTable(ref mInterfaceDT, new String[] { "gwSN" }, new String[] { sn });
            mXml.ConverDataSetToXMLFile(mDataSet, mXmlFile);
            AppendLog("删除网关【" + sn + "】");
        }

        //另一个实例启动时发来的消息：显示并激活窗口
        public bool PreFilterMessage(ref Message m)
        {
            // Any other message is passed on. Returning true for WM_SHOWMSG stops it being
            // dispatched further.
            if (m.Msg != WM_SHOWMSG)
            {
                return false;
            }
            // Show makes a hidden window visible, and Normal undoes minimising before the window
            // is activated.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            return true;
        }

        //升级：下载新的gwServer.exe，关闭程序后用它替换gwServer.exe
        private void tsbUpgrade_Click(object sender, EventArgs e)
        {
            // StartupPath has no trailing separator, so one is added before Upgrade joins it with
            // the file name.
            String runDir = Application.StartupPath + Path.DirectorySeparatorChar;
            // The download runs on the window thread. The running executable isn't touched; the
            // new file is saved next to it.
            if (new Upgrade(runDir).downloadFile(Settings.Default.UpgradeUrl, "gwServer.exe", "gwServer_new.exe"))
            {
                AppendLog("升级文件已下载到" + runDir + "gwServer_new.exe，请关闭程序后用它替换gwServer.exe", MsgType.Success);
            }
            else
            {
                AppendLog("从" + Settings.Default.UpgradeUrl + "下载升级文件失败", MsgType.Error);
            }
        }

        private void tsbExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        //关闭窗口：删除所有虚拟串口，保存网关列表
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            //停止网关服务，关闭所有连接
            if (mListener != null)
            {
                // Stopping the listener makes AcceptTcpClient throw, which ends the accept thread.
                mListener.Stop();
            }
            List<TcpClient> clients;
            // Connections are copied and cleared under the lock, then closed outside it. With
            // mClients empty, each reader's GatewayOffline returns early.
            lock (mGatewayList)
            {
                clients = new List<TcpClient>(mClients.Values);
                mClients.Clear();
            }
            foreach (TcpClient client in clients)
            {
                client.Close();
            }
            // Every gateway's serial ports are detached and removed from the driver.
            foreach (GatewayInfo gw in mGatewayList.Values)
            {
                DeletePorts(gw);
            }
            Application.RemoveMessageFilter(this);
            // State and counter changes made since the last edit are saved here as well.
            mXml.ConverDataSetToXMLFile(mDataSet, mXmlFile);
            AppendLog("网关服务退出");
        }
    }

    //定义转发数据的回调函数指针类型
    public delegate void TransfDelegate(transfType type, String[] values);
}
