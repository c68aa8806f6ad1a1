/*
 * Owns one serial port and forwards every block of bytes it reads through the Recive event. Init
 * or InitComponent opens the port only when SerialPort.GetPortNames lists its name. Otherwise
 * IsInited stays false and nothing is opened, with no error raised. Data arrives through the
 * DataReceived event, or on Mono through a polling task, and both paths read it with
 * Port_DataReceived.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace NORDALIO.NE.DLL
{
    class PortProcessor
    {
        /// <summary>
        /// Used when no baud rate is given to a constructor; the constructors only store settings
        /// and open nothing.
        /// </summary>
        protected int PortBaud { get; set; } = 19200;
        public PortProcessor()
        {
        }
        public PortProcessor(string PortName)
        {
            this.PortName = PortName;
        }
        public PortProcessor(string PortName, int PortBaud) : this(PortName)
        {
            this.PortBaud = PortBaud;
        }
        public event EventHandler<byte[]> Recive;
        public bool IsInited { get; protected set; }
        public SerialPort Port { get; protected set; }
        protected string PortName { get; set; }
        public virtual void Init(string portName, int baud)
        {
            // 换了端口或波特率时关掉旧端口，按新设置重新打开
            if (IsInited && (portName != PortName || baud != PortBaud)) { Port.Close(); IsInited = false; }
            this.PortName = portName;
            this.PortBaud = baud;
            InitComponent();
        }

        public virtual void InitComponent()
        {
            if (IsInited)
            {
                if (!Port.IsOpen) Port.Open();
            }
            else
            {
                // If Open below throws, IsInited is already true and Port is already set. The
                // exception reaches the caller, and a later call retries Open on the same object.
                IsInited = SerialPort.GetPortNames().Contains(PortName);
                if (IsInited)
                {
                    Port = new SerialPort(PortName, PortBaud);
                    Port.DtrEnable = true;
                    Port.RtsEnable = true;
                    Port.DataReceived += Port_DataReceived;
                    Port.ErrorReceived += Port_ErrorReceived;
                    Port.Open();
                    // Mono 不触发 DataReceived：由后台任务把端口收到的数据交给 Port_DataReceived
                    var port = Port;
                    if (Type.GetType("Mono.Runtime") != null)
                        new Task(() =>
                        {
                            // The loop ends once this port closes, e.g. when Init switches to
                            // another port and closes the old one.
                            while (port.IsOpen)
                            {
                                if (port.BytesToRead > 0) Port_DataReceived(port, null);
                                else Thread.Sleep(10);
                            }
                        }, TaskCreationOptions.LongRunning).Start();
                }
            }
        }

        private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            NORDALIOApi.Log.Log("Port_ErrorReceived");
        }

        public void Write(byte[] data, int count)
        {
            // Calls with two arguments resolve to this overload, so their errors are not printed.
            Write(data, count, false);
        }
        /// <summary>
        /// Write errors are swallowed; they are printed only when printError is true.
        /// </summary>
        public void Write(byte[] data, int count, bool printError = false)
        {
            try
            {
                // A null or closed port turns the write into a silent no-op.
                if (Port != null && Port.IsOpen)
                {
                    Port.Write(data, 0, count);
                }
            }
            catch (Exception e)
            {
                if (printError)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(string.Join(" ", Array.ConvertAll(data.Take(count).ToArray(), o => o.ToString("X2"))));
                }
            }
        }
        protected void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int bytesToRead = Port.BytesToRead;
            byte[] array = new byte[bytesToRead];
            try
            {
                // Read may return fewer bytes than BytesToRead reported, so the array is shrunk to
                // the count actually read.
                Array.Resize(ref array, Port.Read(array, 0, bytesToRead));
            }
            catch (Exception iEX)
            {
                // On a read error the failure is logged and nothing is raised to Recive.
                NORDALIOApi.Log.Log("Port_Received_Exception:" + iEX.Message);
                return;
            }
            // Raised on the reading thread with the port as sender, so blocks reach handlers in
            // the order they were read.
            Recive?.Invoke(Port, array);

        }
    }
}
