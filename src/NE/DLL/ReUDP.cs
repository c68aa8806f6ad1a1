/*
 * Listens for UDP datagrams on port 18888 on every local address and raises Recive with the bytes
 * of each datagram. Init binds the client and starts the first receive. Each callback ends that
 * receive, raises the event, then starts the next one, so receiving continues for the life of the
 * client.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NORDALIO.NE.DLL
{
    public class ReUDP
    {
        public struct UdpState
        {
            public UdpClient u;
            public IPEndPoint e;
        }
        public event EventHandler<byte[]> Recive;
        UdpClient ReceiveClient;
        public void Init()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 18888);
            ReceiveClient = new UdpClient(remote);
            UdpState state = new UdpState();
            state.e = remote;
            state.u = ReceiveClient;

            ReceiveClient.BeginReceive(new AsyncCallback(ReciveService), state);
        }
        protected void ReciveService(IAsyncResult ar)
        {
            try
            {
                var sender = (UdpState)ar.AsyncState;
                UdpClient s = sender.u;
                IPEndPoint e = sender.e;
                // EndReceive fills e with the sender's endpoint; only this local copy changes, not
                // the one held in the state.
                byte[] bytes = s.EndReceive(ar, ref e);
                // Handlers run on the callback thread before the next receive begins, so a slow
                // handler delays reading.
                Recive?.Invoke(this, bytes);
                s.BeginReceive(new AsyncCallback(ReciveService), sender);
            }
            catch (Exception e)
            {
                // An error in one receive or its handler is printed and the next receive is started,
                // unless the client has been closed.
                Console.WriteLine("UDP接收错误：" + e.Message);
                if (!(e is ObjectDisposedException))
                    ((UdpState)ar.AsyncState).u.BeginReceive(new AsyncCallback(ReciveService), ar.AsyncState);
            }
        }
    }
}
