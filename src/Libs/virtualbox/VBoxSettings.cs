/*
 * Reads the VM settings from CSV files in a config folder under the current working directory and
 * turns each valid row into a VMSetting. Linux and Windows lists are the common file's rows
 * followed by the OS-specific file's rows, reread from disk on every property access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SbxWizard.Libs.virtualbox
{
    public class VMSetting
    {
        public string Item { get; set; }
        public string Value { get; set; }
        private int neccesary = 0;
        /// <summary>
        /// Defaults to 0 when the parameterless or three-argument constructor is used.
        /// </summary>
        public int Neccesary { get { return neccesary; } set { neccesary = value; } }
        public string[] OS { get; set; }
        public string ModifyvmItem { get; set; }
        public string Label { get; set; }
        public bool Validated { get; set; }
        public VMSetting()
        {
        }
        public VMSetting(string item, string modifyvmitem, string value)
        {
            this.Item = item;
            this.ModifyvmItem = modifyvmitem;
            this.Value = value;
        }
        public VMSetting(string item, string value, int neccesary, string[] os, string modifyvmitem, string label)
        {
            this.Item = item;
            this.Value = value;
            this.Neccesary = neccesary;
            this.OS = os;
            // An empty modifyvm column falls back to the item name as the option name.
            this.ModifyvmItem = string.IsNullOrEmpty(modifyvmitem) ? item : modifyvmitem;
            this.Label = label;
        }
    }

    public class VBoxSettings
    {
        //Get vmsettings from vmsettings.csv
        static private List<VMSetting> GetVMSettings(string filePath)
        {
            if(!File.Exists(filePath))
            {
                throw new FileNotFoundException(string.Format("Cannot find {0} for configure vm",filePath));
            }

            List<VMSetting> vmsettings = new List<VMSetting>();
            // The first line is skipped as a header and lines starting with '#' as comments;
            // fields are split on plain commas with no quoting.
            List<string[]> vmLines =
                File.ReadAllLines(filePath).Skip(1).Where(s => !s.StartsWith("#")).Select(x => x.Split(',')).ToList();

            foreach (string[] vmline in vmLines)
            {
                // Rows without exactly six fields are dropped silently.
                if (vmline.Length == 6)
                {
                    // The OS column lists names joined by '&', e.g. "a&b" gives two entries; an
                    // empty column gives null.
                    string[] validoss = string.IsNullOrEmpty(vmline[3]) ? null : vmline[3].Split('&');
                    // A non-integer third field throws FormatException and aborts the whole file.
                    VMSetting item = new VMSetting(vmline[0], vmline[1], Int32.Parse(vmline[2]), validoss, vmline[4], vmline[5]);
                    vmsettings.Add(item);
                }
            }
            return vmsettings;
        }

        static private string configPath
        {
            get
            {
                // Relative to the process's current directory; the folder is created if absent, so
                // a missing CSV then throws FileNotFoundException.
                string curPath = Directory.GetCurrentDirectory();
                string tcPath = Path.Combine(curPath, "config");
                if (!Directory.Exists(tcPath))
                {
                    Directory.CreateDirectory(tcPath);
                }
                return tcPath;
            }
        }

        //Common vm settings for different OSes
        static private List<VMSetting> ExpectCommonVMSettings
        {
            get
            {
                string tcFilePath = Path.Combine(configPath, "VMsettings.csv");
                return GetVMSettings(tcFilePath);
            }
        }
        //Linux vm settings 
        static public List<VMSetting> ExpectLinuxVMSettings
        {
            get
            {
                string tcFilePath = Path.Combine(configPath, "LinuxVMsettings.csv");
                return ExpectCommonVMSettings.Concat(GetVMSettings(tcFilePath)).ToList();
            }
        }
        //Windows vm settings
        static public List<VMSetting> ExpectWindowsVMSettings
        {
            get
            {
                string tcFilePath = Path.Combine(configPath, "WindowsVMsettings.csv");
                return ExpectCommonVMSettings.Concat(GetVMSettings(tcFilePath)).ToList();
            }
        }
    }
}
