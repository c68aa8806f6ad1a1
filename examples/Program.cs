/*
 * Walks a board through one sample session: it initialises the serial port named by the first
 * argument and switches sensing, cabinet, lift, UV and Virbate on. It lets UV and Virbate run for
 * four seconds, then lowers the lift and prints lift, cabinet, sense and process status once a
 * second for ten seconds.
 */
using System;
using System.Threading;
using NORDALIO.NE.DLL;

namespace NORDALIO.Example
{
    /// <summary>
    /// 主程序的一面：在参数给出的端口上初始化，调用柜门、升降、紫外线灯、震动和感应指令，等板子回复后打印状态。
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "COM3";
            // Init returns 1 on success; anything else prints the stored error and ends the run
            // with exit code 1.
            if (NORDALIOApi.Init(port) != 1)
            {
                NORDALIOApi.GetLastError(out var error);
                Console.WriteLine(error);
                return 1;
            }
            NORDALIOApi.OpenSense();
            NORDALIOApi.OpenCabinet();
            NORDALIOApi.LiftUp();
            NORDALIOApi.OpenUV();
            NORDALIOApi.OpenVirbate();
            Thread.Sleep(4000);
            NORDALIOApi.CloseVirbate();
            NORDALIOApi.CloseUV();
            NORDALIOApi.LiftDown();
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(1000);
                NORDALIOApi.GetLiftState(out var lift);
                NORDALIOApi.GetCabinetStatus(out var cabinet);
                NORDALIOApi.GetSenseStatus(out var sense);
                NORDALIOApi.GetProcessStatus(out var process);
                Console.WriteLine($"Lift={lift} Cabinet={cabinet} Sense={sense} Process={process}");
            }
            NORDALIOApi.CloseSense();
            return 0;
        }
    }
}
