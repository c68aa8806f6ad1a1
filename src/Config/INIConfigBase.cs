/*
 * Maps the public properties of a derived class onto one section of an INI file, through an
 * INIEntity opened on a path whose folder is created first. Read loads keys already present into
 * properties, parsed by SetValueAuto, and writes the current value of any property that has no key
 * yet, so a first run fills the file with defaults. Write saves every selected property.
 * SkipProperty decides which properties take part, and derived classes override it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NORDALIO.Extensions;

namespace NORDALIO.Config
{
    public abstract class INIConfigBase
    {
        /// <summary>
        /// Resolved against the process's current directory, not the executable's folder.
        /// </summary>
        protected virtual string INIConfigPath { get; } = Path.Combine(Environment.CurrentDirectory, @"Config\AppSetting.ini");
        public virtual string Section { get; set; } = "ROOT";
        public INIConfigBase()
        {
            // The folder is created up front so the INI file can be made inside it on the first
            // write.
            var f = Path.GetDirectoryName(INIConfigPath);
            Directory.CreateDirectory(f);
            Entity = new INIEntity(INIConfigPath);
        }
        public INIConfigBase(string path)
        {
            var f = Path.GetDirectoryName(path);
            Directory.CreateDirectory(f);
            Entity = new INIEntity(path);
        }
        public INIEntity Entity { get; protected set; }
        public void Read()
        {
            var keys = Entity.ReadAllKeys(Section);
            var ppinfos = GetType().GetProperties();
            foreach (var p in ppinfos)
            {
                // A true result from SkipProperty keeps a non-string property; string properties
                // pass this check regardless.
                if (p.PropertyType != typeof(string))
                    if (!SkipProperty(p))
                        continue;
                if (p.Name == nameof(Section) && p.Name != "FilePath") continue;
                if (!keys.Contains(p.Name))
                {
                    Entity.WriteValue(Section, p.Name, p.GetValue(this));
                }
                else
                {
                    var str = Entity.ReadValue(Section, p.Name);
                    p.SetValueAuto(this, str);
                }
            }
        }
        /// <summary>
        /// By default this keeps value-type properties with an instance getter, and leaves out
        /// reference types such as Entity.
        /// </summary>
        protected virtual bool SkipProperty(PropertyInfo t)
            => !t.PropertyType.IsClass && !t.GetMethod.IsStatic;
        public virtual void Write()
        {
            var ppinfos = GetType().GetProperties();
            foreach (var p in ppinfos)
            {
                if (p.PropertyType != typeof(string))
                    if (!SkipProperty(p))
                        continue;
                if (p.Name == nameof(Section) || p.Name == nameof(INIConfigPath)) continue;
                Entity.WriteValue(Section, p.Name, p.GetValue(this));
            }
        }
    }
}
