/*
 * Declares the program's user-scoped settings on top of ApplicationSettingsBase and shares one
 * instance through Default. Each typed property reads and writes the base indexer under its own
 * name. The attributes give the default text that the settings system converts to the property's
 * type when nothing is stored. Save first writes every property back to itself and then lets the
 * base class persist the user values, so callers change properties through Default and call Save
 * to keep them.
 */
namespace LordeNo.Properties
{
    /// <summary>User settings, saved on exit.</summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that indexer reads and writes through Default are
        /// locked across threads. The cast is needed because Synchronized returns SettingsBase.
        /// Every reader and writer in the program shares this one object.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>Mono saves a setting that was never assigned as an empty value: each is assigned its value first.</summary>
        public override void Save()
        {
            // Reading through the indexer loads the stored value or the converted default, and
            // writing it back marks the property as assigned. The loop covers every property the
            // settings system found from the attributes below.
            foreach (System.Configuration.SettingsProperty p in Properties) this[p.Name] = this[p.Name];
            // Runs only after the loop, so the values just assigned are part of what the base
            // class writes out.
            base.Save();
        }

        /// <summary>
        /// UserScopedSetting makes the value per user and writable at run time. DefaultSettingValue
        /// is text, here "True", which is converted to bool when no stored value exists.
        /// </summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool SingleInstance
        {
            // The indexer key must match the property name exactly, or the lookup throws. The cast
            // unboxes the object that the settings system built from the property's type.
            get { return (bool)this["SingleInstance"]; }
            set { this["SingleInstance"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("0")]
        public uint WinAsmPos
        {
            // The unbox must be to uint exactly. That holds because the settings system builds the
            // value from this property's declared type, so the default "0" becomes 0u.
            get { return (uint)this["WinAsmPos"]; }
            set { this["WinAsmPos"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("0")]
        public uint WinAsmSize
        {
            get { return (uint)this["WinAsmSize"]; }
            set { this["WinAsmSize"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool AutoBuild
        {
            get { return (bool)this["AutoBuild"]; }
            set { this["AutoBuild"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool AutoCheck
        {
            get { return (bool)this["AutoCheck"]; }
            set { this["AutoCheck"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool AutoJrJp
        {
            get { return (bool)this["AutoJrJp"]; }
            set { this["AutoJrJp"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool ShowCpuStats
        {
            get { return (bool)this["ShowCpuStats"]; }
            set { this["ShowCpuStats"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool StructHelper
        {
            get { return (bool)this["StructHelper"]; }
            set { this["StructHelper"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string AsmProjectPath
        {
            // Returns the stored string as it is; this class does not check the path.
            get { return (string)this["AsmProjectPath"]; }
            set { this["AsmProjectPath"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool DivIDE
        {
            get { return (bool)this["DivIDE"]; }
            set { this["DivIDE"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string DivIDE_Master
        {
            get { return (string)this["DivIDE_Master"]; }
            set { this["DivIDE_Master"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string DivIDE_Slave
        {
            get { return (string)this["DivIDE_Slave"]; }
            set { this["DivIDE_Slave"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string DivIDE_ROM
        {
            get { return (string)this["DivIDE_ROM"]; }
            set { this["DivIDE_ROM"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("0")]
        public int DivIDE_Memory
        {
            // Converted from the default "0" to an int; what the number selects is left to the
            // code that reads it.
            get { return (int)this["DivIDE_Memory"]; }
            set { this["DivIDE_Memory"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool DMA
        {
            get { return (bool)this["DMA"]; }
            set { this["DMA"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool MB03
        {
            get { return (bool)this["MB03"]; }
            set { this["MB03"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string MB03_CF
        {
            get { return (string)this["MB03_CF"]; }
            set { this["MB03_CF"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string MB03_SD_Master
        {
            get { return (string)this["MB03_SD_Master"]; }
            set { this["MB03_SD_Master"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string MB03_SD_Slave
        {
            get { return (string)this["MB03_SD_Slave"]; }
            set { this["MB03_SD_Slave"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool Mem16MB
        {
            get { return (bool)this["Mem16MB"]; }
            set { this["Mem16MB"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string Element_SD_Master
        {
            get { return (string)this["Element_SD_Master"]; }
            set { this["Element_SD_Master"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string Element_SD_Slave
        {
            get { return (string)this["Element_SD_Slave"]; }
            set { this["Element_SD_Slave"] = value; }
        }

        /// <summary>Address of the software library server (SoftList.Server), ending in a slash.</summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("https://library.example/zx/")]
        public string LibraryServer
        {
            // Returned as stored, whether it came from the attribute's default or from a user's
            // saved file.
            get { return (string)this["LibraryServer"]; }
            set { this["LibraryServer"] = value; }
        }
    }
}
