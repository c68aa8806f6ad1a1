/*
 * Runs the v1 session against NORDALIOApi2 and the v2 stub, adding UV, fan and lift-down commands.
 * Each command is matched by its full AA AA … EE EE frame, and status changes are awaited through
 * the getters.
 */
using NORDALIO.NE.DLL;
using Xunit;

namespace NORDALIO.Tests
{
    public class NORDALIOApi2Tests
    {
        const string PortName = "/dev/ttyUSB71";

        static int Lift() { NORDALIOApi2.GetLiftState(out var s); return s; }
        static int Door() { NORDALIOApi2.GetCabinetStatus(out var s); return s; }
        static int Sense() { NORDALIOApi2.GetSenseStatus(out var s); return s; }

        [Fact]
        public void DrivesTheV2Board()
        {
            // Init on a port with no stub fails with -1 and names the port in its error, before
            // the real Init succeeds.
            Assert.Equal(-1, NORDALIOApi2.Init("/dev/ttyUSB79"));
            NORDALIOApi2.GetLastError(out var error);
            Assert.Contains("/dev/ttyUSB79", error);

            using (var board = new Board("v2", PortName))
            {
                Assert.Equal(1, NORDALIOApi2.Init(PortName));
                // Init itself sends this frame, before the test issues any command.
                board.Expect("AA AA 00 06 D4 01 00 DB EE EE");
                board.Say("someone");
                Board.WaitFor(() => Sense() == 1, "someone sensed");

                Assert.Equal(1, NORDALIOApi2.LiftUp());
                board.Expect("AA AA 00 06 A1 02 00 A9 EE EE");
                // This API reports 2 while the lift travels, then 1 at the top.
                Board.WaitFor(() => Lift() == 2, "the lift moving");
                Board.WaitFor(() => Lift() == 1, "the lift at the top");

                Assert.Equal(1, NORDALIOApi2.OpenCabinet());
                board.Expect("AA AA 00 06 C3 01 00 CA EE EE");
                Board.WaitFor(() => Door() == 1, "the door open");
                board.Say("close");
                Board.WaitFor(() => Door() == 0, "the door closed");

                NORDALIOApi2.CloseSense();
                board.Expect("AA AA 00 06 D4 02 00 DC EE EE");
                Board.WaitFor(() => Sense() == 0, "sensing off");

                NORDALIOApi2.OpenUV();
                board.Expect("AA AA 00 06 B2 01 00 B9 EE EE");
                NORDALIOApi2.CloseUV();
                board.Expect("AA AA 00 06 B2 02 00 BA EE EE");
                NORDALIOApi2.OpenFan();
                board.Expect("AA AA 00 06 E5 01 00 EC EE EE");
                NORDALIOApi2.CloseFan();
                board.Expect("AA AA 00 06 E5 02 00 ED EE EE");
                NORDALIOApi2.LiftDown();
                board.Expect("AA AA 00 06 A1 01 00 A8 EE EE");
                Board.WaitFor(() => Lift() == 0, "the lift at the bottom");
            }
        }
    }
}
