/*
 * Runs the built bridge as a child process through Bridge and checks both directions: text lines
 * written to its serial side must come out as frames on virtual CAN channel 1, and frames sent on
 * channel 1 must come back as lines. Flags in the expected frames are Canlib's bits, so 4 is
 * extended, 1 remote, 5 both, and 10000 and 20000 mark FD and bit-rate switch. Tests must not run
 * in parallel, because each Bridge bumps a shared static port counter and sets the process-wide
 * CANLIB_VIRTUAL_PORT variable.
 */
using canlibCLSNET;
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KvaserFvaserBridge.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void StartUpRefusesBadInput()
        {
            Assert.Contains("invalid selection comport", Bridge.RunToExit("q 1 0", "/dev/null"));
            Assert.Contains("invalid Ftdi index", Bridge.RunToExit("t 2 0", "/dev/null"));
            // The stub bus has only channels 0 and 1, so opening channel 5 fails with
            // canERR_NOTFOUND.
            Assert.Contains("Failed to open CAN Channel : 5", Bridge.RunToExit("t 1 5", "/dev/null"));
            // FTDI device 1 is mapped to a path that does not exist, so the stub's OpenByIndex
            // returns FT_DEVICE_NOT_FOUND.
            Assert.Contains("FT_DEVICE_NOT_FOUND", Bridge.RunToExit("t 1 0", "/nonexistent/tty"));
        }

        [Fact]
        public void StartUpWithTwoArgumentsUsesFtdi1AndChannel0()
        {
            using (Bridge bridge = new Bridge("t 1"))
            {
                Assert.True(bridge.Running);
                string console = bridge.Stop();
                Assert.Contains("Kvaser <--> FVaser Bridge", console);
                Assert.Contains("FTDI Channel Index : 1", console);
                Assert.Contains("CAN Channel Index : 0", console);
                Assert.Contains("CAN 2.0 interface", console);
            }
        }

        [Fact]
        public void FtdiLinesReachCan()
        {
            using (Bridge bridge = new Bridge("t 1 0"))
            {
                // Standard id 123, length 2 and data AABB give flags 0: "123 0 2 AABB".
                bridge.Send("t1232AABB\r");
                Assert.Equal("123 0 2 AABB", bridge.ReadFrame());
                // The line arrives in two writes with a pause between them, so the bridge has to
                // join the pieces before it sends one extended frame (flag 4).
                bridge.Send("T1ABCDEF0");
                System.Threading.Thread.Sleep(100);
                bridge.Send("3010203\r");
                Assert.Equal("1ABCDEF0 4 3 010203", bridge.ReadFrame());
                // The G is not a hex digit, so the first line yields no frame, and the next frame
                // comes from the remote request r1232 (flag 1). Only the start is compared because
                // a remote frame's data bytes are not checked.
                bridge.Send("t12G1AA\rr1232\r");
                Assert.StartsWith("123 1 2 ", bridge.ReadFrame());
            }
        }

        [Fact]
        public void ComPortLinesReachCan()
        {
            using (Bridge bridge = new Bridge("s {pty} 0"))
            {
                bridge.Send("T1ABCDEF03010203\r");
                Assert.Equal("1ABCDEF0 4 3 010203", bridge.ReadFrame());
                bridge.Send("t12G1AA\r");
                // An R line is an extended remote request, so flags 5 = 4 | 1.
                bridge.Send("R1ABCDEF02\r");
                Assert.StartsWith("1ABCDEF0 5 2 ", bridge.ReadFrame());
            }
        }

        [Fact]
        public void CanFramesBecomeLines()
        {
            using (Bridge bridge = new Bridge("t 1 0"))
            {
                Canlib.canWrite(bridge.Channel1, 0x7FF, new byte[] { 0x11, 0x22, 0x33 }, 3, 0);
                // An error frame gives no serial line, only the console warning checked below, so
                // four frames yield three lines.
                Canlib.canWrite(bridge.Channel1, 0, new byte[0], 0, Canlib.canMSG_ERROR_FRAME);
                Canlib.canWrite(bridge.Channel1, 0x1FFFFFFF, new byte[0], 0, Canlib.canMSG_EXT);
                // A remote frame with length 4 prints as r1004, with no data after the length.
                Canlib.canWrite(bridge.Channel1, 0x100, new byte[4], 4, Canlib.canMSG_RTR);
                Assert.Equal("t7FF3112233\r", bridge.ReadLine());
                Assert.Equal("T1FFFFFFF0\r", bridge.ReadLine());
                Assert.Equal("r1004\r", bridge.ReadLine());
                Assert.Contains("Warning Error Frame", bridge.Stop());
            }
        }

        [Fact]
        public void CanFdFramesCrossBothWays()
        {
            // Channel 1 must be opened for CAN FD as well, or the stub's canWrite refuses FD
            // frames from it.
            using (Bridge bridge = new Bridge("s {pty} 0 fd", true))
            {
                string twelve = "0102030405060708090A0B0C";
                // Length code 9 stands for 12 bytes, and "tx" gives flags 30000, FD with bit-rate
                // switch.
                bridge.Send("tx1239" + twelve + "\r");
                Assert.Equal("123 30000 12 " + twelve, bridge.ReadFrame());
                string sixtyFour = string.Concat(System.Linq.Enumerable.Repeat("A5", 64));
                // "TX" gives 10004, FD and extended without bit-rate switch, and length code F
                // stands for 64 bytes.
                bridge.Send("TX1ABCDEF0F" + sixtyFour + "\r");
                Assert.Equal("1ABCDEF0 10004 64 " + sixtyFour, bridge.ReadFrame());
                byte[] sixteen = new byte[16];
                sixteen[15] = 0xEE;
                Canlib.canWrite(bridge.Channel1, 0x456, sixteen, 16, Canlib.canFDMSG_FDF | Canlib.canFDMSG_BRS);
                // 16 bytes are written back with length code A.
                Assert.Equal("tx456A" + Convert.ToHexString(sixteen) + "\r", bridge.ReadLine());
            }
        }
    }
}
