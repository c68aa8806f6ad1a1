/*
 * Checks that NORDALIOLog, given a fixed time, appends each message as its own line to a file
 * under NORDALIOLog named for that day. The file is deleted first so that exactly two lines are
 * expected.
 */
using System;
using System.IO;
using NORDALIO.NE.DLL;
using Xunit;

namespace NORDALIO.Tests
{
    public class LogTests
    {
        [Fact]
        public void AppendsToOneFileADay()
        {
            var path = Path.Combine(Environment.CurrentDirectory, "NORDALIOLog", "2024年3月5日.txt");
            if (File.Exists(path)) File.Delete(path);
            var log = new NORDALIOLog(new DateTime(2024, 3, 5, 23, 59, 0));
            log.Log("first");
            log.Log("second");
            var lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("：first", lines[0]);
            Assert.EndsWith("：second", lines[1]);
        }
    }
}
