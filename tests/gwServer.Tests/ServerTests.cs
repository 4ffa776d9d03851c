/*
 * Drives the server end to end. A TcpClient on loopback plays the gateway, sending byte frames
 * built here, and FileStreams on /tmp/COMn play the PC serial programs. Online builds a 50-byte
 * registration frame: version code at byte 0, version text at 2, serial number at 10 and IP at 31.
 * The server is expected to answer it with the three bytes 1, 0, result. Data builds a frame of
 * version 1, message type, a two-byte length in the machine's byte order, then the payload. The
 * tests check data flowing both ways with Tx/Rx counts, keep-alive echo, going offline on close,
 * and refusal of a wrong version, an unknown serial number or an oversize length.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace gwServer.Tests
{
    //由TcpClient扮演网关，由/tmp/COMn扮演PC串口程序
    public class ServerTests
    {
        private static TcpClient Connect(RunningMain run)
        {
            // With a 5-second ReceiveTimeout, a blocking read on the gateway stream throws instead
            // of hanging when the server sends nothing.
            TcpClient client = new TcpClient("127.0.0.1", run.Port);
            client.ReceiveTimeout = 5000;
            return client;
        }

        private static byte[] Online(byte verCode, String sn)
        {
            byte[] frame = new byte[50];
            frame[0] = verCode;
            Encoding.ASCII.GetBytes("V1.0").CopyTo(frame, 2);
            Encoding.ASCII.GetBytes(sn).CopyTo(frame, 10);
            Encoding.ASCII.GetBytes("192.168.1.20").CopyTo(frame, 31);
            return frame;
        }

        private static byte[] Data(byte msgType, Int32 dataLen, String text)
        {
            // dataLen is separate from the text so a test can claim a length the payload does not
            // have, as Data(2, 2001, "x") does.
            byte[] frame = new byte[4 + text.Length];
            frame[0] = 1;
            frame[1] = msgType;
            BitConverter.GetBytes((ushort)dataLen).CopyTo(frame, 2);
            Encoding.ASCII.GetBytes(text).CopyTo(frame, 4);
            return frame;
        }

        private static void Send(TcpClient client, byte[] frame)
        {
            client.GetStream().Write(frame, 0, frame.Length);
        }

        //读满count个字节，5秒内读不到则失败
        private static byte[] Read(Stream stream, Int32 count)
        {
            byte[] buf = new byte[count];
            // The loop adds up partial reads until count bytes arrive. Running it in a task lets a
            // stalled stream fail the test after 5 seconds.
            Task read = Task.Run(() =>
            {
                for (Int32 done = 0; done < count;)
                {
                    done += stream.Read(buf, done, count - done);
                }
            });
            Assert.True(read.Wait(5000));
            return buf;
        }

        private static void GoOnline(TcpClient client)
        {
            Send(client, Online(1, "SN001"));
            // 1, 0, 0 is the reply that accepts the registration. The other tests expect 1, 0, 2
            // for a wrong version and 1, 0, 1 for an unknown serial number.
            Assert.Equal(new byte[] { 1, 0, 0 }, Read(client.GetStream(), 3));
        }

        private static FileStream OpenPort(String name)
        {
            return new FileStream("/tmp/" + name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        }

        [Fact]
        public void GatewayComesOnlineAndDataFlowsBothWays()
        {
            using (RunningMain run = new RunningMain(RunningMain.List("COM5", "COM6")))
            using (TcpClient gateway = Connect(run))
            using (FileStream com5 = OpenPort("COM5"))
            using (FileStream com6 = OpenPort("COM6"))
            {
                GoOnline(gateway);
                // The gateway's local port is the remote port the server sees, and the interface
                // row is expected to show it.
                String port = ((IPEndPoint)gateway.Client.LocalEndPoint).Port.ToString();
                run.WaitFor(() => run.Form.mGatewayDT.Rows[0]["state"].Equals("1"));
                run.WaitFor(() => run.Form.mInterfaceDT.Rows[0]["ip"].Equals("192.168.1.20") && run.Form.mInterfaceDT.Rows[0]["port"].Equals(port));

                // Per the assertions, message type 2 reaches COM5 (the RS485 interface) and type 3
                // reaches COM6 (RS232). Rx counts the 5 payload bytes.
                Send(gateway, Data(2, 5, "hello"));
                Assert.Equal("hello", Encoding.ASCII.GetString(Read(com5, 5)));
                run.WaitFor(() => run.Form.mGatewayDT.Rows[0]["Rx"].Equals("5"));
                Send(gateway, Data(3, 3, "abc"));
                Assert.Equal("abc", Encoding.ASCII.GetString(Read(com6, 3)));

                //Mono的FileStream在读缓冲之后写会连同读到的数据一起写出，所以另开一个只写的流
                using (FileStream writer = new FileStream("/tmp/COM5", FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                {
                    writer.Write(Encoding.ASCII.GetBytes("world"), 0, 5);
                }
                // Bytes written to COM5 come back as a type-2 frame: 4 header bytes plus 5 payload
                // bytes makes 9. Tx then counts the 5.
                Assert.Equal(Data(2, 5, "world"), Read(gateway.GetStream(), 9));
                run.WaitFor(() => run.Form.mGatewayDT.Rows[0]["Tx"].Equals("5"));
            }
        }

        [Fact]
        public void KeepAliveIsAnsweredAndClosingGoesOffline()
        {
            using (RunningMain run = new RunningMain(RunningMain.List("", "")))
            {
                TcpClient gateway = Connect(run);
                GoOnline(gateway);
                // The two-byte frame 1, 1 is the keep-alive, which the server is expected to echo
                // unchanged.
                Send(gateway, new byte[] { 1, 1 });
                Assert.Equal(new byte[] { 1, 1 }, Read(gateway.GetStream(), 2));
                run.WaitFor(() => run.Form.mGatewayDT.Rows[0]["state"].Equals("1"));
                // Closing the TCP connection should set the gateway's state to 0 and log it as
                // offline.
                gateway.Close();
                run.WaitFor(() => run.Form.mGatewayDT.Rows[0]["state"].Equals("0"));
                run.WaitFor(() => run.Form.txtLog.Text.Contains("网关【SN001】离线"));
            }
        }

        [Fact]
        public void WrongVersionUnknownSnAndOversizeDataAreRefused()
        {
            using (RunningMain run = new RunningMain(RunningMain.List("", "")))
            {
                using (TcpClient gateway = Connect(run))
                {
                    Send(gateway, Online(2, "SN001"));
                    Assert.Equal(new byte[] { 1, 0, 2 }, Read(gateway.GetStream(), 3));
                    // A read returning 0 means the server closed the connection after refusing.
                    Assert.Equal(0, gateway.GetStream().Read(new byte[1], 0, 1));
                }
                using (TcpClient gateway = Connect(run))
                {
                    Send(gateway, Online(1, "SN999"));
                    Assert.Equal(new byte[] { 1, 0, 1 }, Read(gateway.GetStream(), 3));
                    Assert.Equal(0, gateway.GetStream().Read(new byte[1], 0, 1));
                }
                using (TcpClient gateway = Connect(run))
                {
                    GoOnline(gateway);
                    // A claimed length of 2001 is over the 2000 limit. The server is expected to
                    // drop the connection and log it, leaving state at 0.
                    Send(gateway, Data(2, 2001, "x"));
                    Assert.Equal(0, gateway.GetStream().Read(new byte[1], 0, 1));
                }
                run.WaitFor(() => run.Form.txtLog.Text.Contains("数据长度2001超过2000"));
                Assert.Equal("0", run.Ui(() => run.Form.mGatewayDT.Rows[0]["state"]));
            }
        }
    }
}
