/*
 * Small byte helpers for the device protocol: a dash-separated hex formatter, and mappings from
 * status bytes to small codes, with -1 for any byte not listed.
 */
using System.Linq;

namespace NORDALIO.NE.DLL
{
    public static class Ext
    {
        public static string ToHexString(this byte[] bytes) // 0xae00cf => "AE-00-CF"
        {
            bool first = false;
            // The first byte replaces the empty seed and later bytes are appended after a dash; an
            // empty array returns string.Empty. The flag is local to each call.
            return bytes.Aggregate(string.Empty, (current, t) => {
                if (!first)
                {
                    first = true;
                    return t.ToString("X2");
                }
                else
                {
                    return current + "-" + t.ToString("X2");
                }
            }  );
        }

        public static int GetHeadStatus(this byte b) {
            //05：主板正常； 06：主板预警； 07主板异常;
            switch (b)
            {
                case 0x05:
                    // Normal, warning and fault map to 0, 1 and 2. The relay online byte, the
                    // relay offline byte and any unknown byte all give -1, so callers cannot tell
                    // them apart.
                    return 0;
                case 0x06:
                    return 1;
                case 0x07:
                    return 2;
                case 0x09://单片机中继在线
                    return -1;
                case 0x08://单片机中继离线，单片机中继存在，主机的串口从机中继异常，离线
                    return -1;
                default:
                    break;
            }
            return -1;
        }

        /// <summary>
        /// 处理 门锁状态
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static int GetCabinetStatus(this byte b)
        {
            //31： 门关闭；32：门打开；
            switch (b)
            {
                case 0x31:
                    return 0;
                case 0x32:
                    return 1;
            }
            return -1;
        }
        /// <summary>
        /// 处理 门锁状态
        /// V2版本
        /// </summary>
        public static int GetCabinetStatusV2(this byte b)      
        {
            switch (b)
            {
                // Codes come from CabinetStatusV2 values cast to byte: Close gives 0, Open gives
                // 1, anything else gives -1.
                case (byte)CabinetStatusV2.Close:
                    return 0;
                case (byte)CabinetStatusV2.Open:
                    return 1;
            }
            return -1;
        }
        /// <summary>
        /// 处理感应状态
        /// </summary>
        public static int GetSenseStatus(this byte b)
        {
            switch (b)
            {
                case 0x51:
                    return 0;
                case 0x52:
                    return 1;
            }
            return -1;
        }
        /// <summary>
        /// 处理感应状态   v2
        /// </summary>
        public static int GetSenseStatusV2(this byte b)
        {
            switch (b)
            {
                // Uses the same CabinetStatusV2 codes as the door-lock mapping, so a sense byte
                // and a door byte of equal value read the same.
                case (byte)CabinetStatusV2.Close:
                    return 0;
                case (byte)CabinetStatusV2.Open:
                    return 1;
            }
            return -1;
        }
    }
}
