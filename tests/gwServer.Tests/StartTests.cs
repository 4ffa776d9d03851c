/*
 * Drives the gateway server end to end through RunningMain: each test starts it from a gateway
 * list text, reads its form state through run.Ui, and checks the virtual ports under /tmp and the
 * log it writes. Line settings are changed from outside with stty, and run.WaitFor waits until the
 * port's uartCfg shows them. The last test uses Log on its own with four LogType values and checks
 * each file name's period pattern.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using gwServer;
using wyLog;
using Xunit;

namespace gwServer.Tests
{
    public class StartTests
    {
        //运行stty修改虚拟串口的线路设置
        private static void Stty(String args)
        {
            // UseShellExecute is false so stty runs directly with these arguments; the exit code
            // check makes a failed stty fail the test before any waiting.
            Process p = Process.Start(new ProcessStartInfo("stty", args) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void StartShowsListCreatesPortsAndLogs()
        {
            using (RunningMain run = new RunningMain(null))
            {
                Assert.Equal(0, run.Ui(() => run.Form.dgvGateway.Rows.Count));
            }
            // After the run is disposed, the list file must not contain the gateway SN001.
            Assert.DoesNotContain("SN001", File.ReadAllText(RunningMain.ListFile));
            //读不了的列表不被覆盖，程序不启动
            String broken = RunningMain.List("COM5", "").Replace("</gwServer>", "");
            Assert.Throws<IOException>(() => new RunningMain(broken));
            Assert.Equal(broken, File.ReadAllText(RunningMain.ListFile));

            using (RunningMain run = new RunningMain(RunningMain.List("COM5", "")))
            {
                Assert.Equal("0", run.Ui(() => run.Form.dgvGateway.Rows[0].Cells["state"].Value));
                // One gateway with port COM5 and an empty second port name gives three interface
                // rows.
                Assert.Equal(3, run.Ui(() => run.Form.dgvInterface.Rows.Count));
                Assert.True(run.Ui(() => run.Form.mGatewayList["SN001"].ifList[1].isReady));
                Stty("-F /tmp/COM5 9600");
                // The baud rate set by stty on /tmp/COM5 must reach the port's uartCfg as the 9600
                // enum value.
                run.WaitFor(() => run.Form.mGatewayList["SN001"].ifList[1].vCom.uartCfg.baudRate == (byte)wyVspc.vspcBaudRate.VSPC_BAUD_RATE_9600);
            }
            // Disposing the run must remove the virtual port device.
            Assert.False(File.Exists("/tmp/COM5"));
            // Daily logs go in a log folder beside the list file, named for today's date as
            // yyyyMMdd.log.
            String log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(RunningMain.ListFile), "log", DateTime.Now.ToString("yyyyMMdd") + ".log"));
            Assert.Contains("网关服务启动，共1个网关", log);
        }

        [Fact]
        public void LineSettingsOfPortMapToUartConfig()
        {
            using (RunningMain run = new RunningMain(RunningMain.List("COM5", "")))
            {
                wyVspc.vspc vCom = run.Ui(() => run.Form.mGatewayList["SN001"].ifList[1].vCom);
                // 115200 with cstopb must map to two stop bits, while data bits and parity stay at
                // 8 and none.
                Stty("-F /tmp/COM5 115200 cstopb");
                run.WaitFor(() => vCom.uartCfg.baudRate == (byte)wyVspc.vspcBaudRate.VSPC_BAUD_RATE_115200);
                Assert.Equal((byte)wyVspc.vspcStopBits.VSPC_STOP_BIT_TWO, vCom.uartCfg.stopBits);
                Assert.Equal((byte)wyVspc.vspcDataBits.VSPC_DATA_BITS_8, vCom.uartCfg.dataBits);
                Assert.Equal((byte)wyVspc.vspcParity.VSPC_PARITY_NO, vCom.uartCfg.parity);
                Stty("-F /tmp/COM5 300 -cstopb");
                // 300 has no enum value, so it maps to the unknown baud rate, and -cstopb brings
                // back one stop bit.
                run.WaitFor(() => vCom.uartCfg.baudRate == (byte)wyVspc.vspcBaudRate.VSPC_BAUD_RATE_UNKNOWN);
                Assert.Equal((byte)wyVspc.vspcStopBits.VSPC_STOP_BIT_ONE, vCom.uartCfg.stopBits);
            }
        }

        [Fact]
        public void PortNameCreatedTwiceIsRefused()
        {
            // Both ports are named COM5, so the second attach is refused and logged while the
            // first stays ready.
            using (RunningMain run = new RunningMain(RunningMain.List("COM5", "COM5")))
            {
                Assert.True(run.Ui(() => run.Form.mGatewayList["SN001"].ifList[1].isReady));
                Assert.False(run.Ui(() => run.Form.mGatewayList["SN001"].ifList[2].isReady));
                Assert.Contains("附着【COM5】失败", run.LogText);
            }
        }

        [Fact]
        public void LogFileIsNamedForItsPeriod()
        {
            DateTime now = DateTime.Now;
            // Each entry is indexed by the LogType cast from i, covering day, year plus a two
            // digit week number, month and year.
            String[] expected = { now.ToString("yyyyMMdd"), now.ToString("yyyy") + @"-W\d\d", now.ToString("yyyyMM"), now.ToString("yyyy") };
            for (Int32 i = 0; i < expected.Length; i++)
            {
                // A fresh folder for each iteration makes Assert.Single count only this write.
                String dir = Path.Combine(Path.GetTempPath(), "gwServerLog" + i + "_" + Guid.NewGuid().ToString("N"));
                new Log(dir, (LogType)i).WriteLog(MsgType.Warning, "测试");
                String[] files = Directory.GetFiles(dir);
                Assert.Single(files);
                // The anchored regex requires the period string to be the whole name before .log.
                Assert.Matches("^" + expected[i] + @"\.log$", Path.GetFileName(files[0]));
                Assert.Contains("[Warning] 测试", File.ReadAllText(files[0]));
                Directory.Delete(dir, true);
            }
        }
    }
}
