/*
 * Record for one gateway interface: its type, whether it can carry data now, its address, its COM
 * name and its virtual-port wrapper. Main sets the address only for the Ethernet entry, when the
 * gateway comes online. The wrapper is null for Ethernet, and Main changes these fields in place.
 */
using System;

namespace gwServer
{
    public class InterfaceInfo
    {
        //定义当前网络接口类型
        public InterfaceType type;
        //该条目是否可用
        public bool isReady;
        //IP地址
        public string ip;
        //端口
        public int port;
        //COM口名称
        public String comName;
        //VspCom对象
        public wyVspc.vspc vCom;

        //构造函数，实例化InterfaceInfo对象的同时，需要传递接口的类型、地址和虚拟串口对象等信息
        public InterfaceInfo(InterfaceType ifType, bool ifReady, String ifIp, Int32 ifPort, String ifComName, wyVspc.vspc ifVcom)
        {
            //设置类型
            this.type = ifType;
            //设置是否可用
            this.isReady = ifReady;
            //设置IP地址
            this.ip = ifIp;
            //设置端口
            this.port = ifPort;
            //设置COM口名称
            this.comName = ifComName;
            //设置VspCom对象
            this.vCom = ifVcom;
        }
    }
}
