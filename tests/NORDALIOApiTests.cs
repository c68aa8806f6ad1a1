/*
 * Exercises NORDALIOApi end to end. Every call fails before Init, and Init fails without a radar
 * process while writing NORDALIO.ini defaults. ReUDP is then checked on its own. With the radar
 * stub configured, Init succeeds and the test drives the v2 board, sends radar datagrams to UDP
 * port 18888 and listens for the grant datagram on port 26213.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NORDALIO.Config;
using NORDALIO.NE.DLL;
using Xunit;

namespace NORDALIO.Tests
{
    public class NORDALIOApiTests
    {
        const string PortName = "/dev/ttyUSB70";

        static int Lift() { NORDALIOApi.GetLiftState(out var s); return s; }
        static int Door() { NORDALIOApi.GetCabinetStatus(out var s); return s; }
        static int Sense() { NORDALIOApi.GetSenseStatus(out var s); return s; }
        /// <summary>
        /// Radar() reads the process status; the overload below sends a radar datagram as UTF-8 to
        /// loopback port 18888.
        /// </summary>
        static int Radar() { NORDALIOApi.GetProcessStatus(out var s); return s; }

        static void Radar(string datagram)
        {
            using (var udp = new UdpClient())
                udp.Send(Encoding.UTF8.GetBytes(datagram), Encoding.UTF8.GetByteCount(datagram), new IPEndPoint(IPAddress.Loopback, 18888));
        }

        /// <summary>
        /// Lift states seen while the board travels (polled once a second, travel about two seconds).
        /// </summary>
        static int[] LiftDuringTravel()
        {
            var seen = new System.Collections.Generic.List<int>();
            var sw = Stopwatch.StartNew();
            // Samples every 50 ms for 3.5 s, longer than the travel, and returns each distinct
            // state seen.
            while (sw.ElapsedMilliseconds < 3500) { seen.Add(Lift()); Thread.Sleep(50); }
            return seen.Distinct().ToArray();
        }

        // 静态类：Init 每个进程只成功一次，所以各步骤按顺序放在一个测试里
        [Fact]
        public void InitRadarBoardSenseAndGrant()
        {
            var calls = new (string, Func<int>)[]
            {
                ("CloseFan", NORDALIOApi.CloseFan), ("OpenFan", NORDALIOApi.OpenFan),
                ("OpenVirbate", NORDALIOApi.OpenVirbate), ("CloseVirbate", NORDALIOApi.CloseVirbate),
                ("OpenUV", NORDALIOApi.OpenUV), ("CloseUV", NORDALIOApi.CloseUV),
                ("LiftUp", NORDALIOApi.LiftUp), ("LiftDown", NORDALIOApi.LiftDown), ("OpenCabinet", NORDALIOApi.OpenCabinet),
                ("GetCabinetStatus", () => NORDALIOApi.GetCabinetStatus(out _)), ("GetLiftState", () => NORDALIOApi.GetLiftState(out _)),
                ("GetSenseStatus", () => NORDALIOApi.GetSenseStatus(out _)), ("GetProcessStatus", () => NORDALIOApi.GetProcessStatus(out _)),
            };
            foreach (var (name, call) in calls)
            {
                // Before Init, each call returns -1 and its error carries the method name in
                // brackets.
                Assert.Equal(-1, call());
                NORDALIOApi.GetLastError(out var error);
                Assert.Contains("[" + name + "]", error);
            }

            // 没有雷达进程，也没有配置路径
            var ini = Path.Combine(Environment.CurrentDirectory, "resources", "app", "exe", "NORDALIO.ini");
            if (File.Exists(ini)) File.Delete(ini);
            // With the ini deleted and no radar running, Init fails and writes the ini back with a
            // default RadarProcessName and a RadarPath key.
            Assert.Equal(-1, NORDALIOApi.Init(PortName));
            NORDALIOApi.GetLastError(out var noRadar);
            Assert.Equal("雷达进程没有启动", noRadar);
            var entity = new INIEntity(ini);
            Assert.Equal("Radar影核MINI", entity.ReadValue("ROOT", "RadarProcessName"));
            Assert.Contains("RadarPath", entity.ReadAllKeys("ROOT"));

            entity.WriteValue("ROOT", "RadarProcessName", "radar");
            entity.WriteValue("ROOT", "RadarPath", Board.Stub("radar"));
            // Config_NORDALIO 每个进程只读一次：重新读一遍，如同主程序重新启动
            var config = typeof(NORDALIOApi).Assembly.GetType("NORDALIO.NE.DLL.Config.Config_NORDALIO");
            ((INIConfigBase)config.GetProperty("Instance").GetValue(null)).Read();

            // 收雷达报文的 ReUDP：还没有处理程序时、处理程序出错后都接着收
            var udp = new ReUDP();
            udp.Init();
            Radar("Sense:0");
            Thread.Sleep(1000);
            var heard = new System.Collections.Concurrent.BlockingCollection<string>();
            // The handler throws on the first datagram; Sense:2 still arrives next, so reception
            // continues after a handler error, and Sense:0, sent before any handler was attached,
            // was not held back for it.
            udp.Recive += (s, b) => { heard.Add(Encoding.UTF8.GetString(b)); if (heard.Count == 1) throw new InvalidOperationException(); };
            Radar("Sense:1");
            Assert.True(heard.TryTake(out _, 5000));
            Radar("Sense:2");
            Assert.True(heard.TryTake(out var next, 5000) && next == "Sense:2");
            ((UdpClient)typeof(ReUDP).GetField("ReceiveClient", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(udp)).Close();

            using (var board = new Board("v2", PortName))
            try
            {
                Assert.Equal(1, NORDALIOApi.Init(PortName));
                Board.WaitFor(() => Radar() == 1, "the radar started");

                Assert.Equal(1, NORDALIOApi.LiftUp());
                board.Expect("AA AA 00 06 A1 02 00 A9 EE EE");
                // Unlike NORDALIOApi2, this API never reports the travelling state 2, only end
                // states, during the roughly two-second travel.
                Assert.DoesNotContain(2, LiftDuringTravel());
                Assert.Equal(1, NORDALIOApi.LiftDown());
                board.Expect("AA AA 00 06 A1 01 00 A8 EE EE");
                Assert.DoesNotContain(2, LiftDuringTravel());
                Board.WaitFor(() => Lift() == 0, "the lift at the bottom");

                Assert.Equal(1, NORDALIOApi.OpenCabinet());
                board.Expect("AA AA 00 06 C3 01 00 CA EE EE");
                Board.WaitFor(() => Door() == 1, "the door open");
                board.Say("close");
                Board.WaitFor(() => Door() == 0, "the door closed");

                Radar("Sense:1");
                // A presence datagram makes the library send the same frame NORDALIOApi2.OpenFan
                // sends, and Sense reads 1.
                board.Expect("AA AA 00 06 E5 01 00 EC EE EE");
                Assert.Equal(1, Sense());
                NORDALIOApi.LiftUp();
                Board.WaitFor(() => Lift() == 1, "the lift up");
                Radar("Sense:0");
                board.Expect("AA AA 00 06 E5 02 00 ED EE EE");
                Assert.Equal(0, Sense());
                // Datagrams with an extra field, a non-numeric value or another prefix are
                // ignored, so Sense stays 0.
                Radar("Sense:1:1");
                Radar("Sense:one");
                Radar("Hello:1");
                Thread.Sleep(300);
                Assert.Equal(0, Sense());

                using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 26213)))
                {
                    listener.Client.ReceiveTimeout = 5000;
                    // f7 from the board leads to a MrGrant datagram on loopback port 26213.
                    board.Say("f7");
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal("MrGrant", Encoding.UTF8.GetString(listener.Receive(ref from)));
                }
            }
            finally
            {
                // Any radar stub is killed even when a step fails, so none is left running
                // afterwards.
                foreach (var radar in Process.GetProcessesByName("radar")) radar.Kill();
            }
            Board.WaitFor(() => Radar() == 0, "the radar gone");
            // Once the radar process is gone, Sense reads -2.
            Assert.Equal(-2, Sense());
        }
    }
}
