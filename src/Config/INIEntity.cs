/*
 * Wraps the Win32 private-profile functions in kernel32 for one INI file path. The config classes
 * use it to read and write single values and to list section or key names. The listing methods
 * pass null to the native call, which then fills a byte buffer with null-separated names. Those
 * bytes are decoded with BBEcoding and split on '\0'. Values are read through the StringBuilder
 * overload, which returns the default "" for a missing key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace NORDALIO.Config
{
    public class INIEntity
    {
        /// <summary>
        /// 写入ini
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key,
            string val, string filePath);
        /// <summary>
        /// 读取ini _Str
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
            string defVal, StringBuilder retVal, int size, string filePath);
        /// <summary>
        /// 读取ini _Res
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key,
            string defVal, byte[] retVal, int size, string filePath);
        /// <summary>
        /// 默认编码
        /// </summary>
        public Encoding BBEcoding { get; set; }
        /// <summary>
        /// 默认路径
        /// </summary>
        public string Path { get; private set; }
        public INIEntity(string path)
        {
            Path = path;
            // Decodes the raw bytes that ReadAllKeys and ReadAllSections get back; the imports
            // declare no CharSet, so those bytes are marshalled in the ANSI code page.
            BBEcoding = System.Text.Encoding.Default;
        }
        /// <summary>
        /// The 8 MB default buffer bounds the name list; the native call truncates a longer list to
        /// fit.
        /// </summary>
        public List<string> ReadAllKeys(string section, int size = 1024 * 1024 * 8)
        {
            var res = ReadValues(section, null, size);
            var str = BBEcoding.GetString(res);
            var strs = str.Split('\0');
            var list = new List<string>(strs);
            // Drops the empty pieces left by the zero padding after the last name, e.g.
            // "a\0b\0\0\0" gives [a, b].
            list.RemoveAll(o => string.IsNullOrEmpty(o));
            return list;
        }
        /// <summary>
        /// 写入字符串
        /// </summary>
        public void WriteValue(string section, string key, string iValue)
        {
            WritePrivateProfileString(section, key, iValue, Path);
        }
        /// <summary>
        /// 以ToString的方式写入ini文件
        /// </summary>
        public void WriteValue(string section, string key, object iValue)
        {
            // A null value is written as an empty string, so the key stays in the file instead of
            // being deleted, as a null value argument to the native call would do.
            if (iValue == null)
                iValue = "";
            WritePrivateProfileString(section, key, iValue.ToString(), Path);
        }
        /// <summary>
        /// 读字符串
        /// </summary> 
        public string ReadValue(string section, string key, int len = 65535)
        {
            var retVal = new StringBuilder(len);
            GetPrivateProfileString(section, key, "", retVal, len, Path);
            return retVal.ToString();
        }
        public byte[] ReadValues(string section, string key, int len = 65535)
        {
            var retVal = new byte[len];
            GetPrivateProfileString(section, key, "", retVal, len, Path);
            return retVal;
        }
        public List<string> ReadAllSections()
        {
            var res = ReadValues(null, null, 1024 * 1024 - 1);
            var str = BBEcoding.GetString(res);
            var strs = str.Split('\0');
            var list = new List<string>(strs);
            list.RemoveAll(o => string.IsNullOrEmpty(o));
            return list;
        }
    }
}
