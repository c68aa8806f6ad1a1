/*
 * Shows the StaticINIConfigBase contract through a sample subclass. Constructing it seeds a
 * missing ini file with a ROOT section that holds every property's default in declaration order.
 * Later instances read typed values back from that file, and Save writes single properties without
 * touching other sections.
 */
using System;
using System.IO;
using NORDALIO.Config;
using Xunit;

namespace NORDALIO.Tests
{
    public enum Mode { Off, Day, Night }

    /// <summary>
    /// A host's settings class, as a host would derive one.
    /// </summary>
    public class HostSettings : StaticINIConfigBase
    {
        public HostSettings(string path) : base(path) { }
        public string Name { get; set; } = "cabinet";
        public int Count { get; set; } = 3;
        public bool Enabled { get; set; } = true;
        public double Ratio { get; set; } = 0.5;
        public Mode Mode { get; set; } = Mode.Day;
        public bool? Flag { get; set; } = true;
    }

    public class SettingsTests
    {
        [Fact]
        public void SeedsDefaultsReadsTypedValuesAndSaves()
        {
            // A fresh temp directory per run means the first instance always starts without a
            // file.
            var dir = Path.Combine(Path.GetTempPath(), "nordalio-" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(dir, @"Config\AppSetting.ini");
            var first = new HostSettings(path);

            var entity = new INIEntity(path);
            Assert.Equal(new[] { "ROOT" }, entity.ReadAllSections());
            Assert.Equal(new[] { "Name", "Count", "Enabled", "Ratio", "Mode", "Flag" }, entity.ReadAllKeys("ROOT"));
            // Section and key lookups ignore case, and enum defaults are written by name.
            Assert.Equal("Day", entity.ReadValue("root", "mode"));

            entity.WriteValue("ROOT", "Name", "front");
            entity.WriteValue("ROOT", "Count", "7");
            entity.WriteValue("ROOT", "Enabled", "0");
            entity.WriteValue("ROOT", "Ratio", "2.25");
            entity.WriteValue("ROOT", "Mode", "Sideways");
            entity.WriteValue("ROOT", "Flag", " ");
            entity.WriteValue("Other", "Key", "value");
            // 0 reads as false, an unknown enum name keeps the default, and a blank value makes
            // bool? null.
            var second = new HostSettings(path);
            Assert.Equal("front", second.Name);
            Assert.Equal(7, second.Count);
            Assert.False(second.Enabled);
            Assert.Equal(2.25, second.Ratio);
            Assert.Equal(Mode.Day, second.Mode);
            Assert.Null(second.Flag);
            Assert.Equal(new[] { "ROOT", "Other" }, entity.ReadAllSections());

            // Enum names parse ignoring case, and 1 reads as true.
            entity.WriteValue("ROOT", "Mode", "night");
            entity.WriteValue("ROOT", "Enabled", "1");
            var third = new HostSettings(path);
            Assert.Equal(Mode.Night, third.Mode);
            Assert.True(third.Enabled);

            // This overload sets the property and writes it; the two-argument form below writes
            // the property's current value.
            StaticINIConfigBase.Save(third, s => s.Count, 9);
            Assert.Equal(9, third.Count);
            third.Ratio = 1.5;
            StaticINIConfigBase.Save(third, s => s.Ratio);
            Assert.Equal("9", entity.ReadValue("ROOT", "Count"));
            Assert.Equal("1.5", entity.ReadValue("ROOT", "Ratio"));
            // The Other section survives both saves.
            Assert.Equal("value", entity.ReadValue("Other", "Key"));
            Directory.Delete(dir, true);
        }
    }
}
