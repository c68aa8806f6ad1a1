/*
 * Drives NORDALIOApi1 against the v1 board stub. It checks a failed Init on a missing port, then
 * each command, matched by the exact bytes the stub receives and by the status getters. Finally it
 * checks a call that times out once the stub is gone.
 */
using NORDALIO.NE.DLL;
using Xunit;

#pragma warning disable CS0618 // NORDALIOApi1 is obsolete but public
namespace NORDALIO.Tests
{
    public class NORDALIOApi1Tests
    {
        const string PortName = "/dev/ttyUSB72";

        static int Lift() { NORDALIOApi1.GetLiftState(out var s); return s; }
        static int Door() { NORDALIOApi1.GetCabinetStatus(out var s); return s; }
        static int Sense() { NORDALIOApi1.GetSenseStatus(out var s); return s; }

        [Fact]
        public void DrivesTheV1Board()
        {
            // Init on a port with no stub returns -1, and the stored error names that port.
            Assert.Equal(-1, NORDALIOApi1.Init("/dev/ttyUSB79"));
            NORDALIOApi1.GetLastError(out var error);
            Assert.Contains("/dev/ttyUSB79", error);

            using (var board = new Board("v1", PortName))
            {
                Assert.Equal(1, NORDALIOApi1.Init(PortName));
                // 三秒后 Init 开感应：状态帧第 7 字节置 84 (0x54)，末字节为异或
                board.Expect("AA 00 05 00 00 00 31 54 51 00 EE 75");
                // Say writes a line to the stub's standard input; after someone, Sense is expected
                // to read 1.
                board.Say("someone");
                Board.WaitFor(() => Sense() == 1, "someone sensed");

                Assert.Equal(1, NORDALIOApi1.LiftUp());
                board.Expect("AA 01 05 00 00 00 31 00 52 00 EE 23");
                // Lift state 2 appears while travelling, and 1 once the lift is at the top.
                Board.WaitFor(() => Lift() == 2, "the lift moving");
                Board.WaitFor(() => Lift() == 1, "the lift at the top");

                Assert.Equal(1, NORDALIOApi1.OpenCabinet());
                board.Expect("AA 00 06 00 00 33 31 00 52 00 EE 12");
                Board.WaitFor(() => Door() == 1, "the door open");
                board.Say("close");
                Board.WaitFor(() => Door() == 0, "the door closed");

                NORDALIOApi1.OpenUV();
                board.Expect("AA 00 06 12 00 00 31 00 52 00 EE 33");
                NORDALIOApi1.CloseFan();
                board.Expect("AA 00 06 00 21 00 31 00 52 00 EE 00");
                NORDALIOApi1.CloseSense();
                board.Expect("AA 00 06 00 00 00 31 53 52 00 EE 72");
                Board.WaitFor(() => Sense() == 0, "sensing off");
            }
            // 板子不再发状态：第一条指令用掉最后收到的状态，下一条最多等三秒，返回 -1
            NORDALIOApi1.OpenUV();
            var result = 0;
            // The call runs on a background thread, so a hang fails the ten-second Join instead of
            // stalling the test run.
            var call = new System.Threading.Thread(() => result = NORDALIOApi1.OpenUV()) { IsBackground = true };
            call.Start();
            Assert.True(call.Join(10000), "OpenUV never returned");
            Assert.Equal(-1, result);
            NORDALIOApi1.GetLastError(out var timeout);
            Assert.Contains("没有收到设备状态", timeout);
        }
    }
}
