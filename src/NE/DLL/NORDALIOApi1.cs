/*
 * Drives an older hardware variant over a serial port, where every command is the most recent
 * 11-byte status package with one byte changed and an XOR byte appended. Each received package
 * replaces the stored copy, refreshes the cached lift, cabinet and sense values, and signals an
 * AutoResetEvent. CreateCMD waits on that signal, so each command uses up one received package and
 * fails after three seconds without one. Commands are written to the port on the caller's thread,
 * and Init schedules OpenSense three seconds after setup.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NORDALIO.NE.DLL
{

    [Obsolete("硬件V1版本")]
    public static class NORDALIOApi1
    {
        /// <summary>
        /// 是否开启日志
        /// </summary>
        public static bool EnableLog { get; set; } = false;
        /// <summary>
        /// 是否开启调试模式
        /// </summary>
        public static bool IsDebug { get; set; } = false;
        /// <summary>
        /// 是否完成初始化标识
        /// </summary>
        private static bool IsInit = false;

        /// <summary>
        /// Overwritten by each failure, including command timeouts in CreateCMD, and not cleared by
        /// successful calls.
        /// </summary>
        private static string LastError = string.Empty;

        /// <summary>
        /// Starts as 11 zero bytes and is replaced by reference with each package. CreateCMD edits
        /// this array in place, so its changes stay in it until the next package replaces it.
        /// </summary>
        private static byte[] ReciveData = new byte[11];

        private static object SendLock = new object();

        /// <summary>
        /// Private here, unlike the public log in the newer class.
        /// </summary>
        private static NORDALIOLog Log = new NORDALIOLog(DateTime.Now);

        /// <summary>
        /// Written directly by the calling thread in every control method, with no queue or pacing.
        /// </summary>
        private static PortProcessor Port;

        /// <summary>
        /// Auto-reset: each package releases one waiting CreateCMD call, so two commands issued
        /// back to back need two packages, and one waits for the next.
        /// </summary>
        private static AutoResetEvent waitFlag = new AutoResetEvent(false);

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
            // Sets byte 4 to 33; CreateCMD blocks up to three seconds, and a null result means no
            // package arrived, with LastError already set.
            var sendData = CreateCMD(4, 33);
            if (sendData == null) return -1;
            Port.Write(sendData, sendData.Length);
            if (IsDebug)
                Console.WriteLine("发送：" + sendData.ToHexString());
            Console.WriteLine($"调用关风扇函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用关风扇函数");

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
            // Byte 3 carries the UV value: 17 here, 18 in OpenUV.
            var sendData = CreateCMD(3, 17);
            if (sendData == null) return -1;
            Port.Write(sendData, sendData.Length);
            if (IsDebug)
                Console.WriteLine("发送：" + sendData.ToHexString());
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

            // 0 until the first package has been handled.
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

            liftStatus = LiftStatus;//(-2 - :异常) (0 - 未知) (1 - :上升) (2 - :下降)
            return 1;
        }
        /// <summary>
        /// 获取感应状态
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

            // No process check here; the value comes only from the last package.
            senseStatus = SenseStatus; //(-2 - :异常) (0 - 未感知) (1 - :感知)
            return 1;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="comName"></param>
        /// <returns>1:成功 -1:失败</returns>
        public static int Init(string comName)
        {
            // Unlike the newer Init, this does not start any radar process or open any UDP
            // listener.
            Log = new NORDALIOLog(DateTime.Now);

            try
            {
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

                // Uses DataHelper, not DataHelperV2; its packages must be 11 bytes for CreateCMD's
                // copy to fit.
                DataHelper helper = new DataHelper();
                Port = new PortProcessor(comName, 115200);
                Port.Recive += (s, b) => helper.Handle(b);
                helper.PackageRecive += Helper_PackageRecive;
                helper.Init();
                Port.InitComponent();
                // After three seconds IsInit is normally true, so OpenSense can send; it then
                // waits up to three more seconds for a package. The task is only created if every
                // earlier step succeeded.
                new Task(() =>
                {
                    Thread.Sleep(3000);
                    OpenSense();
                }).Start();
            }
            catch (Exception ex)
            {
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

            // Set after the delayed OpenSense task starts, and that task's three-second delay
            // leaves time for this to happen first.
            IsInit = true;

            return 1;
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

            // Byte 1 carries the lift command: 2 here, 1 in LiftUp.
            var sendData = CreateCMD(1, 2);
            if (sendData == null) return -1;
            Port.Write(sendData, sendData.Length);
            if (IsDebug)
                Console.WriteLine("发送：" + sendData.ToHexString());
            Console.WriteLine($"调用了下降函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用了下降函数");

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

            // Returns -1 when no status package arrived in time, so the lift state is unchanged.
            var sendData = CreateCMD(1, 1);
            if (sendData == null) return -1;
            Port.Write(sendData, sendData.Length);
            if (IsDebug)
                Console.WriteLine("发送：" + sendData.ToHexString());
            Console.WriteLine($"调用了上升函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用了上升函数");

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

            // Byte 5 is set to 51; nothing in this class closes the door.
            var sendData = CreateCMD(5, 51);
            if (sendData == null) return -1;
            Port.Write(sendData, sendData.Length);
            if (IsDebug)
                Console.WriteLine("发送：" + sendData.ToHexString());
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

            // Byte 4 carries the fan value: 34 to open, 33 to close.
            var sendData = CreateCMD(4, 34);
            if (sendData == null) return -1;
            Port.Write(sendData, sendData.Length);
            if (IsDebug)
                Console.WriteLine("发送：" + sendData.ToHexString());
            Console.WriteLine($"调用开风扇函数");

            //是否开启日志
            if (EnableLog)
                Log.Log("调用开风扇函数");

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
            // Returns -1 when no package arrived within three seconds.
            var sendData = CreateCMD(3, 18);
            if (sendData == null) return -1;
            Port.Write(sendData, sendData.Length);
            if (IsDebug)
                Console.WriteLine("发送：" + sendData.ToHexString());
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
            if (IsInit)
            {
                // Byte 7 carries the sense value, 83 here and 84 in OpenSense, and CreateCMD keeps
                // byte 7 only for these commands.
                var sendData = CreateCMD(7, 83);
                if (sendData == null) return;
                Port.Write(sendData, sendData.Length);
                if (IsDebug)
                    Console.WriteLine("发送：" + sendData.ToHexString());
                Console.WriteLine($"调用关感应函数");
            }
        }
        /// <summary>
        /// Builds a command by patching one byte of the most recent 11-byte status package and
        /// appending an XOR of those 11 bytes, so the result is 12 bytes; null when no status
        /// package arrives within three seconds.
        /// </summary>
        private static byte[] CreateCMD(int num, byte b)
        {
            // Waits until a status package has arrived since the last command, so each command is
            // based on fresh device state; without one the command fails and sets LastError.
            if (!waitFlag.WaitOne(3000))
            {
                LastError = "发送指令失败：3秒内没有收到设备状态";
                Console.WriteLine(LastError);
                if (EnableLog)
                    Log.Log(LastError);
                return null;
            }
            // No copy is made, so the patch below also changes the stored package.
            var cmdByte = ReciveData;

            cmdByte[num] = b;
            // Other commands clear byte 7, so a sense value is not sent again. For example, after
            // OpenSense writes 84 there, a later OpenUV sets byte 3 to 18 and byte 7 to 0.
            if (num != 7)
                cmdByte[7] = 0x00;
            int xor = 0, i = 0;

            // XOR of all 11 bytes; for bytes 01 02 and nine zeros the check byte is 03.
            for (i = 0; i < 11; i++)
            {
                xor ^= cmdByte[i];
            }
            // Room for exactly the 11 package bytes plus the check byte at index 11.
            byte[] cmd = new byte[12];
            cmdByte.CopyTo(cmd, 0);
            cmd[11] = (byte)xor;

            return cmd;
        }
        /// <summary>
        /// Runs on the port's receive path: it stores the package, decodes the three status bytes,
        /// then signals, so a waiting command sees the updated values.
        /// </summary>
        private static void Helper_PackageRecive(object sender, byte[] e)
        {
            ReciveData = e;
            LiftStatus = ReciveData[2].GetHeadStatus();
            CabinetStatus = ReciveData[6].GetCabinetStatus();
            SenseStatus = ReciveData[8].GetSenseStatus();
            // Set last, so CreateCMD never patches a package whose status fields have not yet been
            // read.
            waitFlag.Set();
        }

        /// <summary>
        /// 打开感应
        /// </summary>
        public static void OpenSense()
        {
            if (IsInit)
            {
                // Also called by the delayed task in Init; it returns quietly if no package
                // arrives in time, leaving only LastError as a trace.
                var sendData = CreateCMD(7, 84);
                if (sendData == null) return;
                Port.Write(sendData, sendData.Length);
                if (IsDebug)
                    Console.WriteLine("发送：" + sendData.ToHexString());
                Console.WriteLine($"调用开感应函数");
            }

        }
    }
}
