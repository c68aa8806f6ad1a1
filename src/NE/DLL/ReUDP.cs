using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NORDALIO.NE.DLL
{
    /// <summary>
    /// Listens on UDP port 18888 on all interfaces and passes each datagram on unchanged.
    /// </summary>
    public class ReUDP
    {
        public struct UdpState
        {
            public UdpClient u;
            public IPEndPoint e;
        }
        public event EventHandler<byte[]> Recive;
        UdpClient SendClient;
        IPEndPoint SendRemote;
        public void Init()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 18888);
            SendClient = new UdpClient(remote);
            UdpState state = new UdpState();
            state.e = remote;
            state.u = SendClient;

            SendClient.BeginReceive(new AsyncCallback(ReciveService), state);
        }
        protected void ReciveService(IAsyncResult ar)
        {
            try
            {
                var sender = (UdpState)ar.AsyncState;
                UdpClient s = sender.u;
                IPEndPoint e = sender.e;
                byte[] bytes = s.EndReceive(ar, ref e);
                // Throws if no handler is attached; the catch then stops receiving, because the
                // next BeginReceive is never reached.
                Recive.Invoke(this, bytes);
                s.BeginReceive(new AsyncCallback(ReciveService), sender);
            }
            catch (Exception e)
            {
                // Any error ends the receive loop for good.
                Console.WriteLine("UDP接收错误：" + e.Message);
            }
        }
    }
}
