/*
 * Creates the shared virtual-port control object once. If construction or setting the license key
 * throws, mCtrl stays null and mNoDriver is set, and Main then skips every port creation.
 */
using System;
using FabulaTech.VSPC;


namespace wyVspc
{
    public class vspcCtrl
    {
        //声明FTVSPCControl的变量
        public FabulaTech.VSPC.FTVSPCControl mCtrl;
        //声明没有驱动标志
        public bool mNoDriver;

        public vspcCtrl()
        {
            try
            {
                mCtrl = new FabulaTech.VSPC.FTVSPCControl();
                //加入许可key
                mCtrl.LicenseKey = "<FTVSPC_LICENSE_KEY>";
                mNoDriver = false;
            }
            catch (System.Exception)
            {
                mNoDriver = true;
            }
           
        }
    }
    
}
