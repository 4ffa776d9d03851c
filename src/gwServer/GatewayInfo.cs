/*
 * Holds the runtime state of one gateway, identified by serial number: an online flag, its last
 * address and port, and an interface array indexed by InterfaceType. The constructor creates one
 * not-ready entry for each type below IF_UNKNOWN, which makes 3 entries.
 */
using System;
using wyVspc;

namespace gwServer
{
    public class GatewayInfo
    {
        //定义网关在线标志
        public Boolean isOnline;
        //定义网关序列号
        public String sn;
        //定义网关IP地址
        public String ip;
        //定义网关端口
        public Int32 port;
        //定义网关接口的数目
        public Int32 ifNum;
        //定义网关接口（包括：以太网、485、232）的列表
        public InterfaceInfo[] ifList;

        //构造函数，实例化GatewayInfo对象的同时，需要传递网关序列号参数
        public GatewayInfo(String gwSn, Main obj, VspcRecvCallBack recvCb)
        {
            //设置网关在线标志
            this.isOnline = false;
            //设置网关序列号
            this.sn = gwSn;
            //设置IP地址
            this.ip = "";
            //设置端口
            this.port = 0;
            //设置网关接口数目
            this.ifNum = (Int32)InterfaceType.IF_UNKNOWN;
            //设置网关接口列表
            this.ifList = new InterfaceInfo[this.ifNum];
            for (Int32 i = 0; i < this.ifNum; i++)
			{
                //构建网关InterfaceInfo对象
                if ((i == (Int32)InterfaceType.IF_ETH))
                {
                    ifList[i] = new InterfaceInfo((InterfaceType)i, false, "", 0, "", null);
                }
                else
                {
                    // Each serial entry gets a vspc bound to Main's receive callback with this SN
                    // and index i, so bytes from that port can be routed back to this gateway. The
                    // ETH entry gets none.
                    ifList[i] = new InterfaceInfo((InterfaceType)i, false, "", 0, "", new vspc(obj, recvCb, gwSn, i));
                }
            }
        }
    }
}
