/*
 * Feeds raw byte chunks straight into the two frame parsers, DataHelperV2 and DataHelper, and
 * checks which whole frames they raise through PackageRecive. It also checks the byte-to-state
 * mappings for status fields. Frames are compared as dash-separated hex strings.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using NORDALIO.NE.DLL;
using Xunit;

namespace NORDALIO.Tests
{
    public class FramingTests
    {
        static byte[] Hex(string s) => s.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();

        /// <summary>
        /// Takes exactly count packages, waiting up to five seconds for each and writing missing
        /// for any that never arrive. It fails if another arrives within 300 ms, and sorts the
        /// result so assertions don't depend on delivery order.
        /// </summary>
        static string[] Take(BlockingCollection<byte[]> got, int count)
        {
            var list = Enumerable.Range(0, count).Select(i => got.TryTake(out var p, 5000) ? p.ToHexString() : "missing").ToArray();
            Assert.False(got.TryTake(out var extra, 300), "unexpected package " + extra?.ToHexString());
            Array.Sort(list);
            return list;
        }

        [Fact]
        public void DataHelperV2JoinsSplitFramesAndDropsBadOnes()
        {
            var helper = new DataHelperV2();
            var got = new BlockingCollection<byte[]>();
            var second = new BlockingCollection<byte[]>();
            helper.PackageRecive += (s, p) => got.Add(p);
            // The second handler checks that every subscriber gets each package, not only the
            // first.
            helper.PackageRecive += (s, p) => second.Add(p);
            helper.Init();
            // 噪声 + 半帧
            helper.Handle(Hex("01 02 AA AA 00 06 A1"));
            // 后半帧，校验和错误的帧，结束字节错误的帧，同一块里的两帧
            helper.Handle(Hex("02 00 A9 EE EE AA AA 00 06 C3 01 00 00 EE EE AA AA 00 06 B2 01 00 B9 00 00 " +
                              "AA AA 00 05 F6 00 FB EE EE AA AA 00 05 F7 00 FC EE EE"));
            // Each accepted frame's checksum is the sum of its length and body bytes, e.g. 0x06 +
            // 0xA1 + 0x02 = 00 A9. The C3 frame with checksum 00 00 and the B2 frame ending 00 00
            // are dropped.
            Assert.Equal(new[] { "AA-AA-00-05-F6-00-FB-EE-EE", "AA-AA-00-05-F7-00-FC-EE-EE", "AA-AA-00-06-A1-02-00-A9-EE-EE" },
                Take(got, 3));
            Assert.DoesNotContain("missing", Take(second, 3));

            // 包体里有 EE 的帧分两次到
            helper.Handle(Hex("AA AA 00 07 F6 EE EE"));
            Thread.Sleep(100);
            helper.Handle(Hex("02 D9 EE EE"));
            // 校验和在 0x8000 以上的长帧，和只有一个结束字节的帧
            var longFrame = "AA AA 00 86 " + string.Join(" ", Enumerable.Repeat("FF", 130)) + " 82 04 EE EE";
            helper.Handle(Hex(longFrame + " AA AA 00 06 A1 02 00 A9 EE 00"));
            Assert.Equal(new[] { "AA-AA-00-06-A1-02-00-A9-EE-00", "AA-AA-00-07-F6-EE-EE-02-D9-EE-EE", Hex(longFrame).ToHexString() },
                Take(got, 3));
        }

        [Fact]
        public void DataHelperJoinsSplitFramesAndDropsBadOnes()
        {
            var helper = new DataHelper();
            var got = new BlockingCollection<byte[]>();
            var second = new BlockingCollection<byte[]>();
            helper.PackageRecive += (s, p) => got.Add(p);
            helper.PackageRecive += (s, p) => second.Add(p);
            helper.Init();
            // DataHelper frames run eleven bytes from AA to EE. The leading 33 is noise, the first
            // frame is joined across both chunks, and the frame ending in 00 is dropped.
            helper.Handle(Hex("33 AA 00 05 00 00"));
            Thread.Sleep(100);
            helper.Handle(Hex("00 31 00 51 00 EE AA 00 06 00 00 00 32 00 52 00 00 " +
                              "AA 00 07 00 00 00 31 00 51 00 EE AA 00 05 00 00 00 32 00 52 00 EE"));
            Assert.Equal(new[] { "AA-00-05-00-00-00-31-00-51-00-EE", "AA-00-05-00-00-00-32-00-52-00-EE", "AA-00-07-00-00-00-31-00-51-00-EE" },
                Take(got, 3));
            Assert.DoesNotContain("missing", Take(second, 3));
        }

        [Fact]
        public void StatusBytesMapToStates()
        {
            Assert.Equal(new[] { 0, 1, 2, -1, -1 }, new byte[] { 0x05, 0x06, 0x07, 0x08, 0x09 }.Select(b => b.GetHeadStatus()));
            Assert.Equal(new[] { 1, 0, -1 }, new byte[] { (byte)CabinetStatusV2.Open, (byte)CabinetStatusV2.Close, 0x31 }.Select(b => b.GetCabinetStatusV2()));
            Assert.Equal(new[] { 1, 0, -1 }, new byte[] { 0x01, 0x02, 0x51 }.Select(b => b.GetSenseStatusV2()));
            Assert.Equal(new[] { 0, 1, -1 }, new byte[] { 0x31, 0x32, 0x01 }.Select(b => b.GetCabinetStatus()));
            Assert.Equal(new[] { 0, 1, -1 }, new byte[] { 0x51, 0x52, 0x01 }.Select(b => b.GetSenseStatus()));
        }
    }
}
