/*
 * Exposes a static control API for a cabinet device that speaks a framed binary protocol over a
 * serial port, and combines it with presence readings that arrive as text over UDP. Init opens the
 * port and the UDP listener, then starts two background threads: one drains a shared queue of
 * frames onto the port, the other enqueues a status request each second. Parsed packages from the
 * port refresh the cached lift and cabinet values through Helper_PackageRecive, and "Sense:"
 * messages refresh the presence value and can switch vibration on or off. Most public calls need a
 * successful Init; control calls only enqueue a frame, so their result of 1 means queued, not
 * done.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NORDALIO.NE.DLL.Config;

namespace NORDALIO.NE.DLL
{
    /// <summary>
    /// All state is static and shared by caller threads, the two background threads and the receive
    /// callbacks, so a second Init replaces the port and UDP objects and starts another pair of
    /// threads.
    /// </summary>
    public static class NORDALIOApi
    {
        /// <summary>
        /// 是否开启日志
        /// </summary>
        public static bool EnableLog { get; set; } = true;
        /// <summary>
        /// 是否开启调试模式
        /// </summary>
        public static bool IsDebug { get; set; } = false;

        /// <summary>
        /// 等待间隔
        /// </summary>
        public static int SleepGap { get; set; } = 50;

        /// <summary>
        /// 是否完成初始化标识
        /// </summary>
        private static bool IsInit = false;
        /// <summary>
        /// Each failure overwrites this message and GetLastError returns it. Successful calls leave
        /// it unchanged, so it can describe an earlier failure.
        /// </summary>
        private static string LastError = string.Empty;
        /// <summary>
        /// Bound to port 0, so the OS picks the local port; only used to send the reply for 0xF7
        /// packages.
        /// </summary>
        private static UdpClient client;
        private static object SendLock = new object();
        /// <summary>
        /// Public and replaced by Init, so a reference taken before Init keeps logging to the
        /// earlier instance.
        /// </summary>
        public static NORDALIOLog Log = new NORDALIOLog(DateTime.Now);
        /// <summary>
        /// Written only from SendTask; control methods never write to it directly.
        /// </summary>
        private static PortProcessor Port;
        private static ReUDP Udp;
        /// <summary>
        /// Both threads are background threads with endless loops, so they stop only when the
        /// process ends.
        /// </summary>
        private static Thread statusThread;
        private static Thread sendThread;

        /// <summary>
        /// 硬件返回的柜门状态
        /// </summary>
        private static int CabinetStatus
        {
            get;
            set;
        }

        /// <summary>
        /// 硬件返回的升降机状态
        /// </summary>
        private static int LiftStatus
        {
            get;
            set;
        }


        /// <summary>
        /// 硬件返回的感应状态
        /// </summary>
        private static int SenseStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Last direction requested: LiftDown stores 0 and LiftUp stores 1. Helper_PackageRecive
        /// uses it in place of the decoded lift value in one package case.
        /// </summary>
        private static int commandedLiftStatus = 0;
        /// <summary>
        /// Makes Udp_Recive send open or close once per change instead of on every UDP message with
        /// the same reading.
        /// </summary>
        private static bool IsVirba = false; //是否开启震动

        /// <summary>
        /// 关闭风扇
        /// </summary>
        /// <returns>1:成功 -1:失败</returns>
        public static int CloseFan()
        {
            if (!IsInit)
            {
                LastError = $"调用[CloseFan]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }

            // No frame is sent; the method only logs, so the fan state does not change.
            Console.WriteLine($"[弃用]调用关风扇函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用关风扇函数");

            return 1;
        }

        /// <summary>
        /// 开启臭氧发生器
        /// </summary>
        /// <returns></returns>
        public static int OpenVirbate()
        {
            if (!IsInit)
            {
                LastError = $"调用[OpenVirbate]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }
            // Payload E5 01; CreateCMD wraps it into the full frame, and SendTask writes it later,
            // at most one frame per SleepGap.
            var sendData = CreateCMD(new byte[] { 0xE5, 0x01, });
            SendCMD(sendData);
            Console.WriteLine($"调用开震动函数");
            // Set as soon as the frame is queued, without any reply from the device.
            IsVirba = true;
            //是否开启日志
            if (EnableLog)
                Log.Log("调用开震动函数");

            return 1;
        }

        /// <summary>
		/// 关闭臭氧发生器
		/// </summary>
		/// <returns></returns>
		public static int CloseVirbate()
        {
            if (!IsInit)
            {
                LastError = $"调用[CloseVirbate]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }

            // Payload E5 02; clearing IsVirba lets Udp_Recive open vibration again on the next
            // matching reading.
            var sendData = CreateCMD(new byte[] { 0xE5, 0x02, });
            SendCMD(sendData);
            IsVirba = false;
            Console.WriteLine($"调用关震动函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用关震动函数");

            return 1;
        }

        /// <summary>
        /// 关闭紫外线灯
        /// </summary>
        /// <returns>1:成功 -1:失败</returns>
        public static int CloseUV()
        {
            if (!IsInit)
            {
                LastError = $"调用[CloseUV]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }

            // Payload B2 02, the off counterpart of OpenUV's B2 01.
            var sendData = CreateCMD(new byte[] { 0xB2, 0x02, });
            SendCMD(sendData);
            Console.WriteLine($"调用关紫外线灯函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用关紫外线灯函数");

            return 1;
        }


        /// <summary>
        /// 获取柜门状态
        /// </summary>
        /// <param name="cabinetStatus">逆电Cabinet的状态</param>
        /// <returns></returns>
        public static int GetCabinetStatus(out int cabinetStatus)
        {
            if (!IsInit)
            {
                LastError = $"调用[GetCabinetStatus]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                cabinetStatus = -1;
                return -1;
            }

            // Returns the cached value from the most recent package, which is 0 until the first
            // package is handled.
            cabinetStatus = CabinetStatus;//(-2 - :异常) (0 - 未知) (1 - :关闭) (2 - :打开)
            return 1;
        }


        /// <summary>
        /// 获取错误状态信息
        /// </summary>
        /// <param name="lastError"></param>
        /// <returns></returns>
        public static int GetLastError(out string lastError)
        {
            // Works without Init, so it can report why Init failed.
            lastError = LastError;
            return 1;
        }



        /// <summary>
        /// 获取升降机状态
        /// </summary>
        /// <param name="liftStatus">逆电Lift的状态</param>
        /// <returns></returns>
        public static int GetLiftState(out int liftStatus)
        {
            if (!IsInit)
            {
                LastError = $"调用[GetLiftState]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                liftStatus = -1;
                return -1;
            }

            // Cached value, possibly replaced by commandedLiftStatus when the package matched the
            // case in Helper_PackageRecive.
            liftStatus = LiftStatus;//(-2 - :异常) (0 - 未知) (1 - :上升) (2 - :下降)
            return 1;
        }
        /// <summary>
        /// 获取感应状态 雷达感应状态，0:未感应到有人 1:感应到有人 -2:雷达进程不存在
        /// </summary>
        /// <param name="senseStatus">逆电Sense的状态</param>
        /// <returns></returns>
        public static int GetSenseStatus(out int senseStatus)
        {
            if (!IsInit)
            {
                LastError = $"调用[GetSenseStatus]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                senseStatus = -1;
                return -1;
            }
            // The process check runs on every call, and -2 hides any cached reading while no
            // process with the configured name is running.
            senseStatus = !IsProcessOn() ? -2 : SenseStatus;//(-2 - :异常) (0 - 未感知) (1 - :感知) 

            Console.WriteLine(senseStatus == -2 ? "雷达进程不存在" : senseStatus == 0 ? "无人" : "有人");
            return 1;
        }

        /// <summary>
        /// 获取进程状态
        /// </summary>
        /// <param name="processStatus">逆电雷达的状态</param>
        /// <returns></returns>
        public static int GetProcessStatus(out int processStatus)
        {
            if (!IsInit)
            {
                LastError = $"调用[GetProcessStatus]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                processStatus = -1;
                return -1;
            }
            // Only reports whether a process with the configured name exists; it does not start
            // one.
            processStatus = IsProcessOn() ? 1 : 0; //(0 - :关闭) (1 - :正常) 

            Console.WriteLine(processStatus == 0 ? "进程关闭" : "进程存在");
            return 1;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="comName"></param>
        /// <returns>1:成功 -1:失败</returns>
        public static int Init(string comName)
        {
            // A new log object is created on every Init, replacing the public one.
            Log = new NORDALIOLog(DateTime.Now);
            // Subscribes on every call, so each Init call adds one more handler for unhandled
            // exceptions.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            //读取配置文件并启动雷达进程
            if (!string.IsNullOrEmpty(Config_NORDALIO.RadarPath) && File.Exists(Config_NORDALIO.RadarPath) && !IsProcessOn())
            {
                // Reached only when the configured file exists and no process with the configured
                // name is running, so repeated Init calls do not start a second copy.
                var processInfo = new ProcessStartInfo(Config_NORDALIO.RadarPath);
                Process process = new Process()
                {
                    StartInfo = processInfo
                };
                process.Start();
            }
            // If a path is configured but the file is missing, neither branch fails and Init
            // continues without the radar process.
            if (string.IsNullOrEmpty(Config_NORDALIO.RadarPath) && !IsProcessOn())
            {
                LastError = $"雷达进程没有启动";
                return -1;
            }

            try
            {
                // The name must equal one entry exactly; string equality here is case-sensitive,
                // so "com3" does not match "COM3".
                var cfgComlist = SerialPort.GetPortNames();

                //判断目标端口是否存在
                if (!cfgComlist.Contains(comName))
                {
                    LastError = string.Format("初始化失败：{0}端口不存在", comName);
                    Console.WriteLine(LastError);

                    //是否开启日志
                    if (EnableLog)
                        Log.Log(LastError);

                    return -1;
                }

                //构造udp对象并初始化
                Udp = new ReUDP();
                // Subscribed before Init so that no message is missed; readings that arrive before
                // IsInit is true still update SenseStatus, but OpenVirbate and CloseVirbate return
                // -1 then.
                Udp.Recive += Udp_Recive;
                Udp.Init();
                //DataHelperV2依赖底层通讯接收到的数据包
                DataHelperV2 helper = new DataHelperV2();
                //构造底层通讯对象
                Port = new PortProcessor(comName, 115200);
                //关联通信返回数据接收处理回调
                Port.Recive += (s, b) => helper.Handle(b);
                //关联包解析处理回调
                helper.PackageRecive += Helper_PackageRecive;
                //初始化包解析库
                helper.Init();
                //初始化对象（在打开端口前，F7 包一到就要用它）
                client = new UdpClient(0);
                //初始化设备
                Port.InitComponent();

                // The sender starts first, so the queue already has a consumer when CheckState
                // begins enqueuing.
                sendThread = new Thread(SendTask) { IsBackground = true };
                sendThread.Start();
                //启动轮询检测状态
                statusThread = new Thread(CheckState) { IsBackground = true };
                statusThread.Start();
            }
            catch (Exception ex)
            {
                // Objects created before the failing step stay assigned; only the flag and error
                // text are reset.
                IsInit = false;
                LastError = "初始化失败：" + ex.Message;
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }

            Console.WriteLine($"初始化成功");

            //是否开启日志
            if (EnableLog)
                Log.Log("初始化成功");

            // Set last, so control calls made from other threads while Init is still running
            // return -1.
            IsInit = true;

            return 1;
        }
        /// <summary>
        /// 判断进程是否开启
        /// </summary>
        /// <returns></returns>
        private static bool IsProcessOn()
        {
            // Matches by process name only, without path, so any process with that name counts.
            var processName = Config_NORDALIO.RadarProcessName;
            Process[] SameName = Process.GetProcessesByName(processName);
            return SameName.Length != 0;
        }
        /// <summary>
        /// Expects exactly "Sense:&lt;integer&gt;". For example "Sense:1" splits into "Sense" and
        /// "1" and stores 1; "Sense:1:0" has three parts and is ignored; int.TryParse accepts
        /// surrounding whitespace, so "Sense:0\n" still stores 0.
        /// </summary>
        private static void Udp_Recive(object sender, byte[] e)
        {
            var data = Encoding.UTF8.GetString(e);
            if (string.IsNullOrEmpty(data) || !data.StartsWith("Sense:")) return;
            var tmp = data.Split(':');
            if (tmp.Count() != 2) return;
            if (int.TryParse(tmp[1], out var result))
            {
                SenseStatus = result;
                // Both branches also need the opposite IsVirba value, so a reading repeated many
                // times sends at most one command.
                if (SenseStatus == 1 && LiftStatus == 0 && !IsVirba)//开启臭氧  有人 升降在地面 还没打开臭氧
                {
                    OpenVirbate();
                }
                else if (SenseStatus == 0 && LiftStatus == 1 && IsVirba)//关闭臭氧  无人 升降在上面 还没关闭臭氧
                {
                    CloseVirbate();
                }
            }
        }

        /// <summary>
        /// Sleeps SleepGap after every frame, so with the default 50 the port gets at most about 20
        /// frames a second and queued commands wait behind each other.
        /// </summary>
        private static void SendTask()
        {
            while (true)
            {
                if (bufs.IsEmpty)
                {
                    Thread.Sleep(SleepGap);
                }
                else
                {
                    // With a single sender thread, nothing else removes items, so the queue cannot
                    // become empty between the check and this dequeue.
                    bufs.TryDequeue(out var bs);
                    Port.Write(bs, bs.Length);
                    if (IsDebug)
                        Console.WriteLine("发送：" + bs.ToHexString());
                    Thread.Sleep(SleepGap);
                }

            }
        }
        /// <summary>
        /// Callable from any thread; ConcurrentQueue keeps frames in the order they were added.
        /// </summary>
        private static void SendCMD(byte[] bs)
        {
            bufs.Enqueue(bs);
        }
        private static ConcurrentQueue<byte[]> bufs = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Adds one 0xF6 status request per second; the cached lift and cabinet values change only
        /// when packages arrive from the port.
        /// </summary>
        private static void CheckState()
        {
            while (true)
            {
                byte[] sendData = CreateCMD(new byte[] { 0xF6 });
                SendCMD(sendData);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Logs whether or not EnableLog is set; the handler only records the exception and cannot
        /// keep the process running.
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

        /// <summary>
        /// 下降
        /// </summary>
        /// <returns>1:成功 -1:失败</returns>
        public static int LiftDown()
        {
            if (!IsInit)
            {
                LastError = $"调用[LiftDown]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }
            // Payload A1 01 is the down command, and A1 02 in LiftUp is up.
            var sendData = CreateCMD(new byte[] { 0xA1, 0x01, });
            SendCMD(sendData);
            commandedLiftStatus = 0;
            // GetSenseStatus also prints its own line, and -2 appears here as absence because only
            // 1 is shown as presence.
            GetSenseStatus(out var senseStatus);
            Console.WriteLine($"调用了下降函数，感应状态：{(senseStatus == 1 ? "有人" : "无人")}");

            //是否开启日志
            if (EnableLog)
                Log.Log($"调用了下降函数，感应状态：{(senseStatus == 1 ? "有人" : "无人")}");


            return 1;
        }

        /// <summary>
        /// 上升
        /// </summary>
        /// <returns>1:成功 -1:失败</returns>
        public static int LiftUp()
        {
            if (!IsInit)
            {
                LastError = $"调用[LiftUp]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }

            var sendData = CreateCMD(new byte[] { 0xA1, 0x02, });
            SendCMD(sendData);
            // Recorded only after the frame is queued, so Helper_PackageRecive may see the new
            // direction before the device has received the frame.
            commandedLiftStatus = 1;
            GetSenseStatus(out var senseStatus);
            Console.WriteLine($"调用了上升函数，感应状态：{(senseStatus == 1 ? "有人" : "无人")}");

            //是否开启日志
            if (EnableLog)
                Log.Log($"调用了上升函数，感应状态：{(senseStatus == 1 ? "有人" : "无人")}");

            return 1;
        }



        /// <summary>
        /// 开柜门
        /// </summary>
        /// <returns>1:成功 -1:失败</returns>
        public static int OpenCabinet()
        {
            if (!IsInit)
            {
                LastError = $"调用[OpenCabinet]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }
            // Payload C3 01; nothing in this class closes the door.
            var sendData = CreateCMD(new byte[] { 0xC3, 0x01 });
            SendCMD(sendData);
            Console.WriteLine($"调用开门函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用开门函数");

            return 1;
        }

        /// <summary>
        /// 打开风扇
        /// </summary>
        /// <returns>1:成功 -1:失败</returns>
        public static int OpenFan()
        {
            if (!IsInit)
            {
                LastError = $"调用[OpenFan]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }

            // Sends nothing, like CloseFan.
            Console.WriteLine($"[弃用]调用开风扇函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("[弃用]调用开风扇函数");

            return 1;
        }

        /// <summary>
        /// 打开紫外线灯
        /// </summary>
        /// <returns>1:成功 -1:失败</returns>
        public static int OpenUV()
        {
            if (!IsInit)
            {
                LastError = $"调用[OpenUV]失败：未完成初始化";
                Console.WriteLine(LastError);

                //是否开启日志
                if (EnableLog)
                    Log.Log(LastError);

                return -1;
            }

            // Payload B2 01; CloseUV sends B2 02.
            var sendData = CreateCMD(new byte[] { 0xB2, 0x01, });
            SendCMD(sendData);
            Console.WriteLine($"调用开紫外线灯函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用开紫外线灯函数");

            return 1;
        }


        /// <summary>
        /// 关闭感应
        /// </summary>
        public static void CloseSense()
        {
            // Unlike the other control calls, it returns nothing and sets no LastError when Init
            // has not completed.
            if (IsInit)
            {
                var sendData = CreateCMD(new byte[] { 0xD4, 0x02, });
                SendCMD(sendData);
                Console.WriteLine($"调用关感应函数");
            }
        }

        /// <summary>
        /// Frame layout: AA AA, a two-byte length equal to payload length plus 4, the payload, a
        /// two-byte sum of the length and payload bytes, then EE EE. For payload E5 01 the length
        /// is 6 and the sum is 0x00+0x06+0xE5+0x01 = 0xEC, giving AA AA 00 06 E5 01 00 EC EE EE.
        /// </summary>
        private static byte[] CreateCMD(byte[] data)
        {
            var cmd = new List<byte>();
            cmd.Add(0xAA);
            cmd.Add(0xAA);
            // BitConverter uses host byte order; on a little-endian host index 1 is the high byte,
            // so the length goes out high byte first.
            cmd.Add(BitConverter.GetBytes(data.Length + 4)[1]);
            cmd.Add(BitConverter.GetBytes(data.Length + 4)[0]);
            cmd.AddRange(data);
            // Skips the two AA header bytes, so the sum covers the length field and the payload.
            int sum = checkSum(cmd.Skip(2).ToList());
            // Only the low 16 bits of the sum are sent, high byte first.
            cmd.Add(BitConverter.GetBytes(sum)[1]);
            cmd.Add(BitConverter.GetBytes(sum)[0]);
            cmd.Add(0xEE);
            cmd.Add(0xEE);
            return cmd.ToArray();
        }
        /// <summary>
        /// A plain integer sum of unsigned bytes; for payloads this short it stays far below 16
        /// bits.
        /// </summary>
        private static int checkSum(List<byte> data)
        {
            int sum = 0;
            data.ForEach(a => sum += a);
            return sum;
        }
        /// <summary>
        /// Reads fixed offsets up to index 9, so DataHelperV2 must deliver packages of at least 10
        /// bytes; a shorter one would throw here on the receive path.
        /// </summary>
        private static void Helper_PackageRecive(object sender, byte[] e)
        {
            // Index 4 is the first payload byte in CreateCMD's layout. A 0xF7 package gets a fixed
            // UTF-8 message sent to loopback UDP port 26213, and the status fields stay unchanged.
            if (e[4] == 0xf7)
            {
                var message = "MrGrant";
                var data = Encoding.UTF8.GetBytes(message);
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 26213));
                return;
            }
            // When byte 7 decodes to 2 and byte 6 is 3, the commanded direction is stored instead.
            // For example, after LiftUp a package with e[6] = 3 and e[7] decoding to 2 sets
            // LiftStatus to 1.
            if(Ext.GetHeadStatus(e[7]) == 2 && e[6] == 3)
                LiftStatus = commandedLiftStatus;
            else
             LiftStatus = Ext.GetHeadStatus(e[7]);
            // Updated from every package except 0xF7 ones.
            CabinetStatus = Ext.GetCabinetStatusV2(e[9]);
        }

        /// <summary>
        /// 打开感应
        /// </summary>
        public static void OpenSense()
        {
            // Payload D4 01; CloseSense sends D4 02, and both do nothing before Init.
            if (IsInit)
            {
                var sendData = CreateCMD(new byte[] { 0xD4, 0x01, });
                SendCMD(sendData);
                Console.WriteLine($"调用开感应函数");
            }

        }
    }
}
