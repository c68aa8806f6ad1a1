/*
 * Drives a serial-port device by queuing framed command packets and caching the status it reports
 * back. Init opens the port at 115200 baud and passes incoming bytes through a DataHelperV2 to
 * Helper_PackageRecive. It also starts two endless tasks: SendTask, which writes queued packets
 * one at a time, and CheckState, which queues a status request every second. The public command
 * methods check IsInit, build a packet with CreateCMD and enqueue it. The Get methods return the
 * lift, cabinet and sense values last parsed from a received package, and failures come back as -1
 * with the reason kept in LastError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NORDALIO.NE.DLL.Config;
namespace NORDALIO.NE.DLL
{
    public static class NORDALIOApi2
    {
        /// <summary>
        /// Written by Helper_PackageRecive from each received package and read through the Get
        /// methods; each stays 0 until the first package arrives.
        /// </summary>
        private static int liftStatus;

        private static int senseStatus;

        /// <summary>
        /// Set only after Init has opened the port and started the sender; the public commands
        /// refuse to queue anything while it is false.
        /// </summary>
        private static bool IsInit = false;
        private static int cabinetStatus;
        private static PortProcessor Port;

        /// <summary>
        /// Packets waiting for SendTask; callers on any thread enqueue, and in this class only the
        /// send loop dequeues.
        /// </summary>
        private static ConcurrentQueue<byte[]> bufs = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// Holds the message of the latest failure; successful calls never write it, so an old
        /// error stays until a newer one replaces it.
        /// </summary>
        private static string LastError = string.Empty;
        /// <summary>
        /// 是否写日志
        /// </summary>
        public static bool EnableLog { get; set; } = true;

        /// <summary>
        /// Created at class load and again on each Init; the file name is fixed from the date at
        /// construction, so a process running past midnight keeps appending to the earlier day's
        /// file.
        /// </summary>
        public static NORDALIOLog Log = new NORDALIOLog(DateTime.Now);
        /// <summary>
        /// 串口同步发送锁
        /// </summary>
        private static object SendLock = new object();
        /// <summary>
        /// 标记是否为调试模式，如果是调试模式，会把发送的指令等写到控制台
        /// </summary>
        public static bool IsDebug { get; set; } = false;

        /// <summary>
        /// Milliseconds the send loop waits after each write and between empty checks; at the
        /// default 50 it writes at most about 20 packets a second.
        /// </summary>
        public static int SleepGap { get; set; } = 50;

        private static int CabinetStatus { get => cabinetStatus; set => cabinetStatus = value; }
        private static int LiftStatus { get => liftStatus; set => liftStatus = value; }
        private static int SenseStatus { get => senseStatus; set => senseStatus = value; }

        /// <summary>
        /// As with the other command methods, a return of 1 only means the packet was queued, not
        /// that the device has acted on it.
        /// </summary>
        public static int CloseUV()
        {
            if (!IsInit)
            {
                LastError = "调用[CloseUV]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return -1;
            }
            byte[] bs = CreateCMD(new byte[] { 0xB2, 0x02 });
            SendCMD(bs);
            Console.WriteLine("调用关紫外线灯函数");
            if (EnableLog)
                Log.Log("调用关紫外线灯函数");
            return 1;
        }

        /// <summary>
        /// Returns the value from the last status package received, not a fresh query; it is 0 if
        /// no package has arrived yet.
        /// </summary>
        public static int GetCabinetStatus(out int cabinetStatus)
        {
            if (!IsInit)
            {
                LastError = "调用[GetCabinetStatus]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                cabinetStatus = -1;
                return -1;
            }
            cabinetStatus = CabinetStatus;
            return 1;
        }

        /// <summary>
        /// Works before Init and always returns 1; the string is empty until some call fails.
        /// </summary>
        public static int GetLastError(out string lastError)
        {
            lastError = LastError;
            return 1;
        }

        public static int GetLiftState(out int liftStatus)
        {
            if (!IsInit)
            {
                LastError = "调用[GetLiftState]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                liftStatus = -1;
                return -1;
            }
            liftStatus = LiftStatus;
            return 1;
        }

        public static int GetSenseStatus(out int senseStatus)
        {
            if (!IsInit)
            {
                LastError = "调用[GetSenseStatus]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                senseStatus = -1;
                return -1;
            }
            senseStatus = SenseStatus; //收到后写到静态变量就可以了
            return 1;
        }

        /// <summary>
        /// Each call replaces the log and adds another unhandled-exception subscription; on success
        /// it also starts another pair of background tasks.
        /// </summary>
        public static int Init(string comName)
        {
            Log = new NORDALIOLog(DateTime.Now);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            try
            {
                #region 自己加的，判断是否有指定端口
                // A missing port name returns -1 before any object is created, and IsInit keeps
                // whatever value it had.
                string[] portNames = SerialPort.GetPortNames();
                if (!portNames.Contains(comName))
                {
                    LastError = $"初始化失败：{comName}端口不存在";
                    Console.WriteLine(LastError);
                    if (EnableLog)
                        Log.Log(LastError);
                    return -1;
                }
                #endregion
                var helper = new DataHelperV2();
                Port = new PortProcessor(comName, 115200);
                // Raw bytes from the port go to the helper, which raises PackageRecive with an
                // assembled package; both handlers are attached before InitComponent is called.
                Port.Recive += (s, b) => helper.Handle(b);
                helper.PackageRecive += Helper_PackageRecive;
                helper.Init();
                Port.InitComponent();
                // 开始后台发送
                new Task(SendTask).Start();
                // IsInit must be true before OpenSense, which returns silently when it is false,
                // so the sense-on command would otherwise never be queued.
                IsInit = true;
                OpenSense();
                // The status poll shares the send queue with user commands, so a burst of commands
                // delays the next status request.
                new Task(CheckState).Start();
                Console.WriteLine("初始化成功");
                if (EnableLog)
                    Log.Log("初始化成功");
                return 1;
            }
            catch (Exception ex)
            {
                // An exception from port setup leaves IsInit false, so later calls fail with the
                // not-initialised message.
                IsInit = false;
                LastError = "初始化失败：" + ex.Message;
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return -1;
            }
        }

        /// <summary>
        /// Writes one packet per pass and then sleeps SleepGap ms, so packets reach Port.Write in
        /// enqueue order and spaced apart; an empty queue is checked again at the same interval.
        /// </summary>
        private static void SendTask()
        {
            while (true)
            {
                if (bufs.IsEmpty)
                {
                    Thread.Sleep(SleepGap);
                    continue;
                }
                bufs.TryDequeue(out byte[] data);
                Port.Write(data, data.Length);
                if (IsDebug)
                    Console.WriteLine("发送：" + data.ToHexString());
                Thread.Sleep(SleepGap);
            }
        }

        /// <summary>
        /// 将指令加入发送队列
        /// </summary>
        /// <param name="bs"></param>
        private static void SendCMD(byte[] bs)
        {
            bufs.Enqueue(bs);
        }

        /// <summary>
        /// Queues the one-byte 0xF6 request every 1000 ms for the life of the process; the cached
        /// statuses change only when packages come back through the helper.
        /// </summary>
        private static void CheckState()
        {
            while (true)
            {
                byte[] bs = CreateCMD(new byte[] { 0xF6 });
                SendCMD(bs);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Logs regardless of EnableLog, recording the message, stack trace and inner message of an
        /// exception that reaches the AppDomain.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine("Message:" + (e.ExceptionObject as Exception).Message);
            Log.Log("Message:" + (e.ExceptionObject as Exception).Message);
            Console.WriteLine("StackTrace:" + (e.ExceptionObject as Exception).StackTrace);
            Log.Log("StackTrace:" + (e.ExceptionObject as Exception).StackTrace);
            Console.WriteLine("InnerException:" + (e.ExceptionObject as Exception).InnerException?.Message);
            Log.Log("InnerException:" + (e.ExceptionObject as Exception).InnerException?.Message);
        }

        public static int LiftDown()
        {
            if (!IsInit)
            {
                LastError = "调用[LiftDown]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return -1;
            }
            var bs = CreateCMD(new byte[] { 0xA1, 0x01 });
            SendCMD(bs);
            Console.WriteLine("调用了下降函数");
            if (EnableLog)
                Log.Log("调用了下降函数");
            return 1;
        }

        public static int LiftUp()
        {
            if (!IsInit)
            {
                LastError = "调用[LiftUp]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return -1;
            }
            var bs = CreateCMD(new byte[] { 0xA1, 0x02 });
            SendCMD(bs);
            Console.WriteLine("调用了上升函数");
            if (EnableLog)
                Log.Log("调用了上升函数");

            return 1;
        }

        public static int OpenCabinet()
        {
            if (!IsInit)
            {
                LastError = "调用[OpenCabinet]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return -1;
            }
            byte[] bs = CreateCMD(new byte[] { 0xC3, 0x01 });
            SendCMD(bs);
            Console.WriteLine("调用开门函数");
            if (EnableLog)
                Log.Log("调用开门函数");

            return 1;
        }

        public static int OpenUV()
        {
            if (!IsInit)
            {
                LastError = "调用[OpenUV]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return -1;
            }
            byte[] bs = CreateCMD(new byte[] { 0xB2, 0x01 });
            SendCMD(bs);
            Console.WriteLine("调用开紫外线灯函数");
            if (EnableLog)
                Log.Log("调用开紫外线灯函数");
            return 1;
        }
        /// <summary>
        /// 打开感应
        /// </summary>
        public static void OpenSense()
        {
            // Unlike the int-returning commands, it reports nothing when not initialised and
            // writes only to the console, not the log.
            if (!IsInit)
                return;
            var bs = CreateCMD(new byte[] { 0xD4, 0x01 });
            SendCMD(bs);
            Console.WriteLine("调用开感应函数");
        }
        /// <summary>
        /// 关闭感应
        /// </summary>
        public static void CloseSense()
        {
            if (!IsInit)
                return;
            var bs = CreateCMD(new byte[] { 0xD4, 0x02 });
            SendCMD(bs);
            Console.WriteLine("调用关感应函数");
        }

        public static int CloseFan()
        {
            if (!IsInit)
            {
                LastError = "调用[CloseFan]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return -1;
            }
            byte[] bs = CreateCMD(new byte[] { 0xE5, 0x02 });
            SendCMD(bs);
            Console.WriteLine("调用关风扇函数");
            if (EnableLog)
                Log.Log("调用关风扇函数");
            return 1;
        }

        public static int OpenFan()
        {
            if (!IsInit)
            {
                LastError = "调用[OpenFan]失败：未完成初始化";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return -1;
            }
            byte[] bs = CreateCMD(new byte[] { 0xE5, 0x01 });
            SendCMD(bs);
            Console.WriteLine("调用开风扇函数");
            if (EnableLog)
                Log.Log("调用开风扇函数");
            return 1;
        }

        /// <summary>
        /// 生成可以发送的数据包
        /// </summary>
        /// <returns></returns>
        private static byte[] CreateCMD(byte[] data)
        {
            var main = new List<byte>();
            // 2个包头-包长度2个字节

            main.Add(0xAA);
            main.Add(0xAA);
            // The length field is the payload length plus 4, written as byte [1] then byte [0] of
            // the int, which is big-endian on a little-endian machine; for LiftUp's payload A1 02
            // it is 6, giving 00 06.
            main.Add(BitConverter.GetBytes(data.Length + 4)[1]);
            main.Add(BitConverter.GetBytes(data.Length + 4)[0]);
            main.AddRange(data);
            // The checksum covers the length field and payload but not the AA AA header; for A1 02
            // it is 0x00+0x06+0xA1+0x02 = 169 = 0xA9, sent as 00 A9, so the frame is AA AA 00 06
            // A1 02 00 A9 EE EE.
            int sum = checkSum(main.Skip(2).ToList());
            // Only the low two bytes of the sum are sent; any higher bits are dropped.
            main.Add(BitConverter.GetBytes(sum)[1]);
            main.Add(BitConverter.GetBytes(sum)[0]);
            main.Add(0xEE);
            main.Add(0xEE);
            return main.ToArray();
        }

        /// <summary>
        /// Plain int sum of the bytes with no masking; the cut to 16 bits happens in CreateCMD.
        /// </summary>
        private static int checkSum(List<byte> data)
        {
            int check = 0;
            data.ForEach(e => check += e);
            return check;
        }

        /// <summary>
        /// Takes the lift, cabinet and sense values from bytes 7, 9 and 11 of the package and
        /// converts them with the GetHeadStatus, GetCabinetStatusV2 and GetSenseStatusV2
        /// extensions; a package shorter than 12 bytes throws here.
        /// </summary>
        private static void Helper_PackageRecive(object sender, byte[] e)
        {
            LiftStatus = e[7].GetHeadStatus();
            CabinetStatus = e[9].GetCabinetStatusV2();
            SenseStatus = e[11].GetSenseStatusV2();
        }
    }

    /// <summary>
    /// Opens and closes the file on every call, creating the directory and file as needed; one
    /// call at a time across all instances, so threads logging together do not collide on the file.
    /// </summary>
    public class NORDALIOLog
    {
        private static object LogLock = new object();
        public string LogDirectory { get; set; }
        public string TxtFileName { get; set; }
        public string FullName { get; set; }

        public NORDALIOLog(DateTime dt)
        {
            LogDirectory = Path.Combine(Environment.CurrentDirectory, "NORDALIOLog");
            // Month and day are not zero-padded, so month 3 and day 2 appear as 3月2日, not 03月02日.
            TxtFileName = $"{dt.Year}年{dt.Month}月{dt.Day}日.txt";
            FullName = Path.Combine(LogDirectory, TxtFileName);
        }

        public void Log(string log)
        {
            lock (LogLock)
            {
                if (!Directory.Exists(LogDirectory))
                    Directory.CreateDirectory(LogDirectory);
                // AppendText keeps existing lines; CreateText is used only when the file does not
                // exist yet.
                using (StreamWriter sw = File.Exists(FullName) ? File.AppendText(FullName) : File.CreateText(FullName))
                {
                    // Each line is prefixed with a local time stamp to the millisecond.
                    sw.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}：{log}");
                }
            }
        }
    }
}
