using System;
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

    //定义转发数据的回调函数指针类型
    public delegate void TransfDelegate(transfType type, String[] values);
}
