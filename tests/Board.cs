/*
 * Harness for the hardware tests. Board starts the board program from stubs/ as a child process on
 * a given port and queues each line it prints. Tests can write lines to it or wait for a line
 * naming the command bytes it received. WaitFor polls the library's status getters for at most 15
 * seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

// 库的后台循环各占一个线程池线程，Mono 的线程池要慢慢才补线程：测试逐个运行，各自等板子的第一个回复
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORDALIO.Tests
{
    /// <summary>
    /// Runs a stand-in from stubs/ (the board on its own port) and collects what it prints.
    /// </summary>
    public sealed class Board : IDisposable
    {
        /// <summary>
        /// Walks up from the test binary's directory until an ancestor holds stubs/name, then
        /// returns that full path.
        /// </summary>
        public static string Stub(string name)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", name))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", name);
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < 15000, "timed out waiting for " + what);
                System.Threading.Thread.Sleep(50);
            }
        }

        readonly Process process;
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

        public Board(string mode, string port)
        {
            process = Process.Start(new ProcessStartInfo(Stub("board"), mode + " " + port)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The stub's first output line must begin with the port name within five seconds, so
            // no test sends commands before the stub is ready.
            Assert.True(Lines.TryTake(out var first, 5000) && first.StartsWith(port), "board did not start");
        }

        public void Say(string line) => process.StandardInput.WriteLine(line);

        /// <summary>
        /// Waits for the board to accept a command whose bytes are the given hex; polls are skipped.
        /// </summary>
        public void Expect(string hex)
        {
            var sw = Stopwatch.StartNew();
            // Lines that don't match are taken and discarded, so a later Expect only sees output
            // printed after this match.
            while (sw.ElapsedMilliseconds < 15000)
                if (Lines.TryTake(out var line, 100) && line == hex) return;
            Assert.Fail("board never received " + hex);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
