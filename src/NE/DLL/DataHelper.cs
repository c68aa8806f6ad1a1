/*
 * Rebuilds fixed 11-byte frames that start with 0xAA and end with 0xEE from the chunks passed to
 * Handle. Handle queues each chunk and signals an event. The task started by Init waits on that
 * event, moves every queued chunk into one list and cuts frames from it. Until Init runs, chunks
 * only accumulate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace NORDALIO.NE.DLL
{

    public class DataHelper
    {
        public virtual event EventHandler<byte[]> PackageRecive;

        public void Init()
        {
            new Task(Pro_普通有头有尾定长).Start();
        }

        public void Handle(byte[] bs)
        {
            bufs.Enqueue(bs);
            flag_Recive.Set();
        }

        protected ConcurrentQueue<byte[]> bufs = new ConcurrentQueue<byte[]>();
        protected AutoResetEvent flag_Recive = new AutoResetEvent(false);

        protected void Pro_普通有头有尾定长()
        {
            int head = 0xaa;
            int cnt = 11;
            int end = 0xee;

            List<byte> ls = new List<byte>();

            while (true)
            {
                flag_Recive.WaitOne();
                while (bufs.IsEmpty == false)
                {

                    if (bufs.TryDequeue(out var p))
                    {
                        ls.AddRange(p);
                    }
                }
                do
                {
                    var idx = ls.FindIndex(o => o == head);
                    // Bytes before the first 0xAA are dropped, and a list with no 0xAA is emptied.
                    // A partial frame stays in the list until the next wake-up.
                    if (idx > 0) ls.RemoveRange(0, idx);
                    else if (idx < 0) ls.Clear();
                    if (ls.Count < cnt) break;
                    var frame = ls.Take(cnt).ToArray();
                    ls.RemoveRange(0, cnt);
                    // A candidate whose last byte is not 0xEE is discarded with all 11 of its
                    // bytes, and the search resumes after it.
                    if (frame.Last() != end) continue;
                    HandlePackage(frame);

                } while (ls.Count >= cnt);
            }
        }

        private void HandlePackage(byte[] ls)
        {

            // Each frame is raised on its own task, so handlers may run concurrently and not in
            // arrival order.
            new Task(() => PackageRecive?.Invoke(this, ls)).Start();
        }

    }
}
