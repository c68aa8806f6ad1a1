/*
 * Rebuilds variable-length frames from bytes that Handle queues one by one, signalling a
 * background loop started by Init. A frame is two 0xAA bytes and a big-endian 16-bit length,
 * followed by that many bytes. Those bytes end with a big-endian 16-bit checksum and two trailing
 * bytes, one of which must be 0xEE. The loop discards bytes until a frame start and waits while
 * the frame is incomplete. It then dequeues the frame and raises PackageRecive on a new task if
 * the checksum and end byte match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NORDALIO.NE.DLL
{
    public class DataHelperV2
    {
        public virtual event EventHandler<byte[]> PackageRecive;

        public void Init()
        {
            new Task(Pro_普通有头有尾定长).Start();
        }

        public void Handle(byte[] bs)
        {
            for (int i = 0; i < bs.Length; i++)
            {
                bufs.Enqueue(bs[i]);
            }
            flag_Recive.Set();
        }

        protected ConcurrentQueue<byte> bufs = new ConcurrentQueue<byte>();
        protected AutoResetEvent flag_Recive = new AutoResetEvent(false);
        byte head = 0xAA;
        byte end = 0xEE;
        protected void Pro_普通有头有尾定长()
        {


            List<byte> ls = new List<byte>();

            while (true)
            {
                flag_Recive.WaitOne();
                while (bufs.IsEmpty == false)
                {
                    // Waits until two head bytes and an end byte are queued before trying a frame;
                    // this scans the whole queue every pass.
                    if (bufs.Count(e => e == head) < 2 || bufs.Count(e => e == end) < 1) break;
                    bufs.TryPeek(out var first);
                    if (first != head)
                    {
                        bufs.TryDequeue(out var _);
                        continue;
                    }
                    // Nothing is taken until the whole body has arrived; the frame is tried again
                    // when more data comes.
                    var q = bufs.ToArray();
                    if (q[1] == head && (q.Length < 4 || q.Length < 4 + BitConverter.ToInt16(new[] { q[3], q[2] }, 0))) break;
                    ls.Clear();
                    if (bufs.TryDequeue(out var head1))
                    {
                        ls.Add(head1);
                    }
                    bufs.TryPeek(out var second);
                    // A single 0xAA not followed by another 0xAA is dropped together with the byte
                    // after it.
                    if (second != head)
                    {
                        bufs.TryDequeue(out var _);
                        ls.Clear();
                        continue;
                    }
                    if (bufs.TryDequeue(out var head2))
                    {
                        ls.Add(head2);
                    }
                    var lens = new byte[2];
                    for (int i = 0; i < 2; i++)
                    {
                        bufs.TryDequeue(out var len);
                        lens[i] = len;
                        ls.Add(len);
                    }

                    // Reversing the two bytes reads the length big-endian on a little-endian
                    // machine. A value of 0x8000 or more is negative, so no body is read and the
                    // four-byte frame fails DoCheck.
                    var length = BitConverter.ToInt16(lens.Reverse().ToArray(), 0);
                    // The body has fully arrived (checked above before any byte was taken).
                    if (bufs.Count < length) break;
                    for (int i = 0; i < length; i++)
                    {
                        bufs.TryDequeue(out var b);
                        ls.Add(b);
                    }

                    // A frame failing the checksum or end test is dropped; its bytes have already
                    // been dequeued.
                    if (!DoCheck(ls)) continue;
                    if (ls.Last() != end)
                    {
                        if (ls[ls.Count - 2] != end) continue;
                    }
                    HandlePackage(ls.ToArray());
                }
            }
        }
        /// <summary>
        /// Example: AA AA 00 05 01 00 06 00 EE has the checksum bytes 00 06 = 6 at Count-4. The
        /// summed range from index 2 up to those bytes is 00 05 01 = 6, so the frame passes.
        /// </summary>
        private bool DoCheck(List<byte> ls)
        {
            if (ls.Count < 6) return false;
            var checkBytes = ls.GetRange(ls.Count() - 4, 2).ToArray();
            var check = BitConverter.ToUInt16(checkBytes.Reverse().ToArray(), 0);
            var cmd = ls.GetRange(2, ls.Count() - 4 - 2).ToArray();
            return checksum(cmd) == check;
        }

        private int checksum(byte[] data)
        {
            var cs = 0;
            foreach (var d in data)
            {
                cs += d;
            }
            cs &= 0xffff;
            return cs;
        }

        private void HandlePackage(byte[] ls)
        {
            new Task(() => PackageRecive?.Invoke(this, ls)).Start();
        }
    }
}
