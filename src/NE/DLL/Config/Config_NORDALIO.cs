/*
 * Supplies static settings, a default process name and an unset path, and points its INI-backed
 * base class at NORDALIO.ini under resources\app\exe in the working directory.
 */
using System;
using System.IO;
using NORDALIO.Config;

namespace NORDALIO.NE.DLL.Config
{
    internal class Config_NORDALIO : StaticINIConfigBase
    {
        public static string RadarProcessName { get; set; } = "Radar影核MINI";
        public static string RadarPath { get; set; }
        protected override string INIConfigPath => Path.Combine(Environment.CurrentDirectory, "resources\\app\\exe", "NORDALIO.ini");
        public static Config_NORDALIO Instance { get; } = new Config_NORDALIO();
    }
}
