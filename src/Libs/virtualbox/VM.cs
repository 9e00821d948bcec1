/*
 * Wraps one VirtualBox machine. The three-argument constructor and refreshInfo fill VMInfo from
 * oVBoxManage.DicVMInfo after ShowVMInfo, and most properties re-query that dictionary on every
 * read by substring matching on keys and stripping quotes, so they reflect the machine only as of
 * the last refresh. A second source, VMOutputRawData, holds guest output lines assigned by
 * callers; its properties search for marker substrings and return an empty, false or null result
 * when the array is unset. Start, stop, snapshot, ISO and setting operations go through
 * oVBoxManage and mostly call refreshInfo afterwards, while VM_Init fixes the preparation order:
 * empty the CD drives, power off, apply settings, refresh, then validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using log4net;
using System.Reflection;
using SbxWizard.Libs.virtualbox.VMExcepstion;
using System.Windows;
using System.Text.RegularExpressions;
using System.Xml;
using SbxWizard.Libs.sandbox;
using System.Threading;
using System.Text;

namespace SbxWizard.Libs.virtualbox
{
    public class VM
    {
        /// <summary>
        /// Key fragments and values compared with case-sensitive string.Contains against VMInfo
        /// keys and values, so a fragment such as IDE also matches longer keys like
        /// IDE-ImageUUID-0-0 or IDE-1-0.
        /// </summary>
        public const string IDE = "IDE";
        public const string NIC = "nic";
        public const string IDEIMAGEUUID = "IDE-ImageUUID-";
        public const string EMPTY = "empty";
        public const string NONE = "none";
        public const string FORWARDING = "Forwarding";
        public const string DEFAULTFORWARDPORT = "2277";
        public const string STORAGECONTROLLERNAME = "storagecontrollername";
        public const string STORAGECONTROLLERTYPE = "storagecontrollertype";
        public const string SHAREDFOLDERNAMEMACHINEMAPPING = "SharedFolderNameMachineMapping";
        public const string OSTYPE = "ostype";
        public const string FIRMWARE = "firmware";
        public const string CFGFILE = "CfgFile";
        public const string CABLECONNECTED = "cableconnected";
        public const string ON = "on";
        public const string HARDWAREUUID = "hardwareuuid";
        public const string MACHINEUUID = "UUID";
        public const string VMSTATE = "VMState";
        public const string CURRENTSNAPSHOTNAME = "CurrentSnapshotName";
        public const string LINUX_RAMDISK = @"/dev/shm";
        public const string LINUX_MOUNT_POINT = @"/dev/shm/media";
        public const string LINUX_CDROM = @"/dev/cdrom";
        public const string LINUX_TMP = @"/tmp";
        public const string VALIDATION_SCRIPT_DIR = @"/tmp/validation_scripts";
        /// <summary>
        /// Name and network address of the NAT network that addVAIPTNetwork creates when it is
        /// missing from oVBoxManage.ListNatNets and removeVAIPTNetwork deletes.
        /// </summary>
        public const string VAIPTNATNET = "vaiptnatnet";
        public const string VAIPT_NEWORK = "192.168.15.0";
        public const string VAIPT_VERSION_NAME = "vaiptversion";

        protected static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Controller types, compared against the quote-stripped storagecontrollertype values, that
        /// make a controller count as IDE in StoragecontrolleIDENameList; the match is exact and
        /// case-sensitive.
        /// </summary>
        public List<string> IDEControllerType = new List<string>() { "PIIX4", "PIIX3", "ICH6" };
        /// <summary>
        /// Override for HardwareUUID; while it is null or empty the getter reads the hardwareuuid
        /// value from VMInfo instead.
        /// </summary>
        private string hardwareUUID = string.Empty;
        /// <summary>
        /// Per-instance output paths; an empty value makes the matching property fall back to
        /// BaseTransfer.OuputFileLocation.
        /// </summary>
        private string sroutputfile = string.Empty;
        private string scpoutputfile = string.Empty;
        private string scpdebugfile = string.Empty;

        /// <summary>
        /// Same lookup as the OSType property but on a caller-supplied dictionary; First throws
        /// InvalidOperationException when no key contains ostype.
        /// </summary>
        public static string retrieveOSType(Dictionary<string, string> VMInfo)
        {
            return VMInfo
                    .Where(k => k.Key.Contains(VM.OSTYPE))
                    .Select(k => k.Value.Replace("\"", "").ToLower()).First();
        }

        /// <summary>
        /// Parses the version string reported by oVBoxManage; the Version constructor throws when
        /// the string is not in a parsable dotted form.
        /// </summary>
        public Version VBoxVersion()
        {
            return new Version(oVBoxManage.Version);
        }

        /// <summary>
        /// Like the other single-value getters here, it takes the first key containing the
        /// fragment, strips quotes and lowercases; First throws InvalidOperationException when
        /// VMInfo has no such key.
        /// </summary>
        public string FirmWareType
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.FIRMWARE))
                    .Select(k => k.Value.Replace("\"", "").ToLower()).First();
            }
        }

        public string OSType
        {
            get
            {
                return VMInfo
                    .Where(k => k.Key.Contains(VM.OSTYPE))
                    .Select(k => k.Value.Replace("\"", "").ToLower()).First();
            }
        }

        /// <summary>
        /// The match is case-sensitive, so lowercase keys such as hardwareuuid are not taken, but
        /// any key containing UUID in upper case qualifies and the first one in the dictionary's
        /// enumeration order wins.
        /// </summary>
        public string MachineUUID
        {
            get
            {
                return VMInfo
                    .Where(k => k.Key.Contains(VM.MACHINEUUID))
                    .Select(k => k.Value.Replace("\"", "").ToLower()).First();
            }
        }

        /// <summary>
        /// Lowercased so isRunning can compare it with "running".
        /// </summary>
        public string VMState
        {
            get
            {
                return VMInfo
                    .Where(k => k.Key.Contains(VM.VMSTATE))
                    .Select(k => k.Value.Replace("\"", "").ToLower()).First();
            }
        }

        /// <summary>
        /// FirstOrDefault yields null for a machine without snapshots; the value is lowercased,
        /// which matters for the name comparison in takeSnapshot.
        /// </summary>
        public string CurrentSnapshotName
        {
            get
            {
                // showvminfo prints no CurrentSnapshotName for a VM without snapshots.
                return VMInfo
                    .Where(k => k.Key.Contains(VM.CURRENTSNAPSHOTNAME))
                    .Select(k => k.Value.Replace("\"", "").ToLower()).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the override set through the setter when present, otherwise the machine's
        /// current value; applyHWuuid writes whichever applies back to the machine.
        /// </summary>
        public string HardwareUUID
        {
            get
            {
                if (string.IsNullOrEmpty(hardwareUUID))
                {
                    return VMInfo
                        .Where(k => k.Key.Contains(VM.HARDWAREUUID))
                        .Select(k => k.Value.Replace("\"", "").ToLower()).First();
                }
                return hardwareUUID;

            }
            set
            {
                hardwareUUID = value;
            }
        }

        /// <summary>
        /// Maps each attached image UUID to its port-device pair: a key IDE-ImageUUID-0-0 with
        /// value "abc" becomes the entry "abc" -&gt; "0-0"; two slots holding the same UUID make
        /// ToDictionary throw ArgumentException.
        /// </summary>
        public Dictionary<string, string> IDEDeviceMap
        {
            get
            {
                
                return VMInfo.Where(k => k.Key.Contains(VM.IDEIMAGEUUID))
                    .ToDictionary(k => k.Value.Replace("\"", ""),
                                   k => k.Key.Replace("\"", "").Replace(VM.IDEIMAGEUUID, ""));
            }
        }

        /// <summary>
        /// Finds controllers whose type is in IDEControllerType and returns their names:
        /// storagecontrollertype0="PIIX4" gives suffix "0", whose name is then read from
        /// storagecontrollername0.
        /// </summary>
        public List<string> StoragecontrolleIDENameList
        {
            get
            {
                var StoragecontrolleIDE = VMInfo
                        .Where(k => k.Key.Contains(VM.STORAGECONTROLLERTYPE))
                        .Where(k => IDEControllerType.Contains(k.Value.Replace("\"", "")))
                        .Select(k => k.Key.Replace(VM.STORAGECONTROLLERTYPE, "")).ToList();

                // The indexer throws KeyNotFoundException if a matched type has no
                // storagecontrollername key with the same suffix.
                var StoragecontrolleIDENames = StoragecontrolleIDE.Select(id => VM.STORAGECONTROLLERNAME + id).Select(key => VMInfo[key]).Select(value => value.Replace("\"", "")).ToList();
                return StoragecontrolleIDENames;
            }

        }

        public bool hasIDE
        {
            get
            {
                return this.StoragecontrolleIDENameList.Count > 0;
            }
        }

        /// <summary>
        /// Name of the first IDE controller found, or the constant IDE when none exists, which is
        /// also the name applyStorages renames controllers to.
        /// </summary>
        public string StoragecontrolleIDEName
        {
            get
            {
                if (hasIDE)
                {
                    return this.StoragecontrolleIDENameList[0];
                }
                else
                {
                    return VM.IDE;
                }
            }
        }

        public string NIC1
        {
            get
            {
                return string.Format("{0}1", NIC);
            }
        }

        /// <summary>
        /// Key prefix of the secondary master slot, for example "IDE-1-0" when the controller is
        /// named IDE; EmptyCDROMDevice and hasCDROM look only at this slot.
        /// </summary>
        public string IDE_1_0
        {
            get
            {
                return string.Format("{0}-1-0", this.StoragecontrolleIDEName);
            }
        }

        /// <summary>
        /// Names of shared folders from the SharedFolderNameMachineMapping keys; applyVMSetting
        /// passes this list to RemoveSharedFolder.
        /// </summary>
        public List<string> SharedFolderNameMachineList
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.SHAREDFOLDERNAMEMACHINEMAPPING))
                                .Select(k => k.Value.Replace("\"", "")).ToList();
            }
        }

        /// <summary>
        /// The extension test is case-insensitive but the returned paths keep their original case,
        /// minus quotes; keys are matched on the literal IDE fragment, not on the actual controller
        /// name.
        /// </summary>
        public List<string> VMDKFileList
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.IDE) && k.Value.ToLower().Contains(@".vmdk"))
                             .Select(k => k.Value.Replace("\"", "")).ToList();
            }
        }

        public bool hasVMDK
        {
            get
            {
                return this.VMDKFileList.Count > 0;
            }
        }

        public List<string> VDIFileList
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.IDE) && k.Value.ToLower().Contains(@".vdi"))
                             .Select(k => k.Value.Replace("\"", "")).ToList();
            }
        }

        /// <summary>
        /// Port-device parts of the disk slots: with the controller named IDE, the key IDE-0-0
        /// holding a .vmdk yields "0-0"; VMDK slots are listed before VDI slots.
        /// </summary>
        public List<string> DiskControllerPath
        {

            get
            {
                List<string> paths = new List<string>();

                if (hasVMDK)
                {
                    paths.AddRange(VMInfo.Where(k => k.Key.Contains(VM.IDE) && k.Value.ToLower().Contains(@".vmdk"))
                             .Select(k => k.Key.Replace(this.StoragecontrolleIDEName + "-", "").Replace("\"", "")).ToList());
                }
                
                if (hasVDI)
                {
                    paths.AddRange(VMInfo.Where(k => k.Key.Contains(VM.IDE) && k.Value.ToLower().Contains(@".vdi"))
                            .Select(k => k.Key.Replace(this.StoragecontrolleIDEName + "-", "").Replace("\"", "")).ToList());
                }
                

                return paths;
            }
        }

        public bool hasVDI
        {
            get
            {
                return this.VDIFileList.Count > 0;
            }
        }

        /// <summary>
        /// Returns the slot keys, such as IDE-1-0, that currently hold an .iso image; dettachISO
        /// empties each of them.
        /// </summary>
        public List<string> AttachISODevice
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.IDE) && k.Value.ToLower().Contains(@".iso"))
                             .Select(k => k.Key.Replace("\"","")).ToList();
            }
        }

        /// <summary>
        /// True only when the secondary master slot holds an empty drive; drives elsewhere do not
        /// count, which is why validateVM rebuilds the drive at port 1 device 0.
        /// </summary>
        public bool hasCDROM
        {
            get
            {
                return this.EmptyCDROMDevice.Count > 0;
            }
        }

        public bool hasNoneDevice
        {
            get
            {
                return this.NoneDevice.Count > 0;
            }
        }

        /// <summary>
        /// Counts keys containing cableconnected whose value contains "on"; exactly one connected
        /// cable is required, zero or two both give false.
        /// </summary>
        public bool hasOneNic
        {
            get
            {
                return this.ConnectedNIC.Count == 1;
            }
        }

        /// <summary>
        /// True when any port-forwarding rule value contains vaiptssh; hasHostForwardPort skips
        /// those same rules.
        /// </summary>
        public bool hasVAIPTSSHPortForward
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.FORWARDING) && k.Value.Contains("vaiptssh")).ToList().Count > 0;
            }
        }

        public virtual string  GraphicsControllerType { get; set; }

        /// <summary>
        /// Only with exactly one connected NIC is the type of nic1 inspected; natnetwork must be
        /// tested before nat because "natnetwork" also contains "nat", and any other type or NIC
        /// count yields NONE.
        /// </summary>
        public NETWROKTYPE networkType
        {
            get
            {
                if (hasOneNic)
                { 
                    // Takes the first key containing "nic1" in enumeration order and lowercases
                    // its value; First throws if the key is absent.
                    var nic1Type = VMInfo.Where(k => k.Key.Contains(NIC1)).ToList().First().Value.ToLower();

                    if (nic1Type.Contains("bridged"))
                    {
                        return NETWROKTYPE.BRIDGED;
                    }

                    if (nic1Type.Contains("natnetwork"))
                    {
                        return NETWROKTYPE.NATNETWORK;
                    }
                    
                    if (nic1Type.Contains("nat"))
                    {
                        return NETWROKTYPE.NAT;
                    }
                }
                
                return NETWROKTYPE.NONE;
            }
        }

        public bool hasDefaultGW
        {
            get
            {
                return !string.IsNullOrEmpty(DefaultGateway);
            }
        }

        /// <summary>
        /// Keys of adapters whose cable flag value contains "on", lowercased before the test.
        /// </summary>
        public List<string> ConnectedNIC
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.CABLECONNECTED) && k.Value.ToLower().Contains(VM.ON))
                             .Select(k => k.Key.Replace("\"", "")).ToList();
            }
        }

        public List<string> EmptyCDROMDevice
        {
            get
            {
                return VMInfo.Where(k =>k.Key.Contains(IDE_1_0) && k.Value.ToLower().Contains(VM.EMPTY))
                             .Select(k => k.Key.Replace("\"", "")).ToList();
            }
        }

        /// <summary>
        /// Unlike EmptyCDROMDevice, covers every slot whose key contains IDE;
        /// removeAllEmptyCDDevice removes all of them before a drive is re-added at 1-0.
        /// </summary>
        public List<string> AllEmptyCDROMDevice
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.IDE) && k.Value.ToLower().Contains(VM.EMPTY))
                             .Select(k => k.Key.Replace("\"", "")).ToList();
            }
        }

        /// <summary>
        /// Slot keys whose lowercased value contains "none".
        /// </summary>
        public List<string> NoneDevice
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.IDE) && k.Value.ToLower().Contains(VM.NONE))
                             .Select(k => k.Key.Replace("\"", "")).ToList();
            }
        }

        /// <summary>
        /// The member names are passed as text to AttachISO: emptydrive leaves an empty drive in
        /// the slot, none removes the drive.
        /// </summary>
        public enum ControllerType
        {
            emptydrive,
            none
        }

        /// <summary>
        /// Path of the machine's settings file, with doubled backslashes collapsed: C:\\VMs\\a.vbox
        /// becomes C:\VMs\a.vbox; First throws when no CfgFile key exists.
        /// </summary>
        public string CfgFile
        {
            get
            {
                return VMInfo.Where(k => k.Key.Contains(VM.CFGFILE))
                           .Select(k => k.Value.Replace("\"", "").Replace("\\\\", @"\")).First();
            }
        }

        /// <summary>
        /// Returns the UUID of the first disk image found in an IDE-p-d slot, after requiring that
        /// slot to be port 0 device 0 or 1; failures are logged and rethrown.
        /// </summary>
        public string HddUuid
        {
            get
            {
                try
                {
                    string[] HddExtension = { ".vmdk", ".vdi", ".vhd" };
                    // Only keys with the literal IDE- prefix followed by single digits match, and
                    // only values ending in .vmdk, .vdi or .vhd after quote removal.
                    List<string> conKeys = VMInfo.Where(k => Regex.IsMatch(k.Key, @"IDE-\d-\d"))
                                            .Where(k => HddExtension.Any(ext => k.Value.Replace("\"", "").ToLower().EndsWith(ext)))
                                            .Select(k => k.Key).ToList();

                    if (conKeys.Count <= 0)
                    {
                        throw new Exception("There is no HDD device detected (.vmdk/.vdi/.vhd)");
                    }


                    // IDE-0-0 becomes IDE-ImageUUID-0-0, the key that holds the UUID of the image
                    // in that slot.
                    string conKey = conKeys.First().Replace("IDE-", VM.IDEIMAGEUUID);
                    // A disk found first at IDE-1-0 fails this test and throws, while IDE-0-1
                    // passes.
                    if ((!conKey.Contains("0-0")) && (!conKey.Contains("0-1")))
                    {
                        throw new Exception("Attached hdd should be in Primary Master/Slave slot");
                    }
                    return VMInfo[conKey].Replace("\"", "");
                }
                catch (KeyNotFoundException ex)
                {
                    _log.Error(string.Format("Parse hdd info(port,device) failed, reason:{0}", ex.Message));
                    throw ex;
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Directories of the settings file and of every VMDK and VDI image, each listed once in
        /// first-seen order; an empty CfgFile gives an empty list.
        /// </summary>
        public List<string> VMPaths
        {
            get
            {     
                List<string> vmPaths = new List<string>() ;
                if (string.IsNullOrEmpty(CfgFile))
                {
                    return vmPaths;
                }

                vmPaths.Add(Path.GetDirectoryName(CfgFile));

                foreach (string vmdk in VMDKFileList)
                {
                    string vmdkdir = Path.GetDirectoryName(vmdk);
                    if (!vmPaths.Contains(vmdkdir))
                    {
                        vmPaths.Add(vmdkdir);
                    }               
                }

                foreach (string vdi in VDIFileList)
                {
                    string vdidir = Path.GetDirectoryName(vdi);
                    if (!vmPaths.Contains(vdidir))
                    {
                        vmPaths.Add(vdidir);
                    }
                }

                //VMDK dir may be the same as CFG file 
                return vmPaths.Distinct().ToList();
            }
        }

        /// <summary>
        /// Sums the sizes of files directly inside each VMPaths directory, without subdirectories,
        /// and skips directories that do not exist.
        /// </summary>
        public long ExportOVASize
        {
            get
            {
                long filesizes = 0;
                foreach (string path in VMPaths)
                {
                    if (Directory.Exists(path))
                    {
                        string[] files = Directory.GetFiles(path, "*.*");
                        foreach(string file in files)
                        {
                            FileInfo fileInfo = new FileInfo(file);
                            filesizes += fileInfo.Length;
                        }
                    }
                }
                // Integer division truncates before adding one: 10 GiB of files gives 5 + 1 = 6,
                // and anything below 2 GiB gives 1.
                return ((filesizes / 2) / 1024 / 1024 / 1024) + 1;
            }

        }

        /// <summary>
        /// Lines of guest output set by callers; every property below returns its empty, false or
        /// null result while this is null.
        /// </summary>
        public string[] VMOutputRawData {get;set;}

        /// <summary>
        /// Base implementation always reports false; subclasses may override it.
        /// </summary>
        public virtual bool  IsPrecheckLaunched
        {
            get { return false; }
        }

        /// <summary>
        /// Whole lines containing the marker, unparsed; OSInfo, OfficeApplicationInfo and
        /// SoftwareInfo follow the same pattern with their own markers.
        /// </summary>
        public List<string> BitLockerInfo
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return new List<string>() { };
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("bitlocker-")).ToList();
                }
            }
        }

        public virtual bool isValidationLaunched { get { return false; } }

        /// <summary>
        /// Tri-state: null when there is no output or the License Status line is missing or
        /// repeated, otherwise true only when that single line reads "License Status: Licensed".
        /// </summary>
        public bool? IsLicensed
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return null;
                }
                else 
                {
                    if (this.VMOutputRawData.Where(k => k.Contains("License Status:")).ToList().Count == 1)
                    {
                        return this.VMOutputRawData.Where(k => k.Contains("License Status: Licensed")).ToList().Count == 1;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

        }

        public virtual bool OSLicensed { get; set; }
        public virtual bool OfficeLicensed { get; set; }

        /// <summary>
        /// Base implementation returns false for every version.
        /// </summary>
        public virtual bool isLicensed(string version)
        {
            return false;
        }

        public List<string> OSInfo
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return new List<string>() { };
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("os-")).ToList();
                }
            }

        }

        /// <summary>
        /// Value set through the cpuBrand setter; when non-empty it takes priority over the guest
        /// output.
        /// </summary>
        private string _cpubrand;
        public string cpuBrand
        {
            set
            {
                _cpubrand = value;
            }
            get
            {
                if (!string.IsNullOrEmpty(_cpubrand)) { return _cpubrand; }
                if (VMOutputRawData == null)
                {
                    return string.Empty;
                }
                else
                {
                    if (this.VMOutputRawData.Where(k => k.Contains("@CPU_Brand")).Count() == 0)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        // Split keeps only the part between the first and second colon, so a brand
                        // containing a colon is cut there, and a line without a colon throws
                        // IndexOutOfRangeException.
                        return this.VMOutputRawData.Where(k => k.Contains("@CPU_Brand")).First().Split(':')[1].TrimStart().Replace("\"", string.Empty);
                    }
                }
            }
         }

        /// <summary>
        /// Code page text after the first colon of the first osvmcp- line; a missing line or
        /// missing colon is caught and returns empty.
        /// </summary>
        public string vmCP
        {
            get
            {
                try
                {
                    if (VMOutputRawData == null)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return this.VMOutputRawData.Where(k => k.Contains("osvmcp-")).First().Split(':')[1].Trim();
                    }
                }
                catch
                {
                    return string.Empty; 
                }
            }
        }
        
        /// <summary>
        /// A code page of "1252" becomes Encoding.GetEncoding(1252); empty, non-numeric or
        /// unsupported values fall back to Encoding.Default.
        /// </summary>
        public Encoding vmEncoding
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(vmCP))
                    {
                        return Encoding.GetEncoding(int.Parse(vmCP));
                    }
                    return Encoding.Default;
                }
                catch
                { 
                    return Encoding.Default; 
                }
            }
        }

        /// <summary>
        /// Returns the whole marker line; First throws InvalidOperationException when output exists
        /// but has no osbit- line, and defaultBrowser behaves the same way.
        /// </summary>
        public string OSBitLength
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return string.Empty;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("osbit-")).First();
                }
            }
        }

        public string defaultBrowser
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return string.Empty;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("dftBrowser-")).First();
                }
            }
        }

        public List<string> OfficeApplicationInfo
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return new List<string>() { };
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("officeApp-")).ToList();
                }
            }
        }

        public List<string> SoftwareInfo
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return new List<string>() { };
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("software-")).ToList();
                }
            }
        }

        /// <summary>
        /// Duplicate package lines are collapsed, keeping first-seen order.
        /// </summary>
        public List<string> LinuxPackageInfo
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return new List<string>() { };
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("package-")).Distinct().ToList();
                }
            }
        }

        public List<string> LinuxSystemSettingInfo
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return new List<string>() { };
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("systemSetting-")).ToList();
                }
            }
        }

        /// <summary>
        /// Returns "" when there is no output but null when output has no matching line;
        /// osAutoUpdateStatus, grubTimeout, kdumpStatus and SELinuxStatus behave the same way.
        /// </summary>
        public string ntpStatus
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return "";
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("NTP")).FirstOrDefault();
                }
            }
        }

        public string osAutoUpdateStatus
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return "";
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("osAutoUpdate")).FirstOrDefault();
                }
            }
        }

        public string grubTimeout
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return "";
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("grubTimeout")).FirstOrDefault();
                }
            }
        }

        public string kdumpStatus
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return "";
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("kdump")).FirstOrDefault();
                }
            }
        }

        public string SELinuxStatus
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return "";
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("SELinux")).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Requires exactly one marker line, so a repeated FlashEnableFail line reads as false.
        /// </summary>
        public bool isFlashInstallFail
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("FlashEnableFail")).ToList().Count == 1;
                }
            }
        }

        /// <summary>
        /// Any number of error-SetIEDefaultBrowser lines counts as failure, unlike the exactly-one
        /// checks elsewhere; KBCheckFail works the same way.
        /// </summary>
        public bool setDefaultBrowserFail
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("error-SetIEDefaultBrowser")).ToList().Count > 0;
                }
            }
        }

        public bool KBCheckFail
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("error-KBCheck")).ToList().Count > 0;
                }
            }
        }

        /// <summary>
        /// Text tri-state: "false" when the failure marker appears once, else "true" when
        /// EnableFlashService appears once, else "null"; it is also "false" when there is no
        /// output.
        /// </summary>
        public string isFlashInstall
        {


            get
            {
                if (VMOutputRawData == null)
                {
                    return "false";
                }
                else
                {
                    if (this.VMOutputRawData.Where(k => k.Contains("FlashEnableFail")).ToList().Count == 1)
                    {
                        return "false";
                    }
                    else if (this.VMOutputRawData.Where(k => k.Contains("EnableFlashService")).ToList().Count == 1)
                    {
                        return "true";
                    }
                    else
                    {
                        return "null";
                    }
                }
            }
        }

        /// <summary>
        /// Base implementation always reports false; isEND does the same.
        /// </summary>
        public virtual bool isSTART { get { return false; } }
        /// <summary>
        /// Stage markers require exactly one matching line, so a marker printed twice reads as not
        /// reached; isDETACHISO instead accepts one or more.
        /// </summary>
        public bool isACTSTART
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("ACTSTART")).ToList().Count == 1;
                }
            }
        }

        public bool isPRECHECKSTART
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("PRECHECKSTART")).ToList().Count == 1;
                }
            }
        }

        public bool isDETACHISO
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("DETACHISO")).ToList().Count > 0;
                }
            }
        }

        public virtual bool isEND { get { return false; } }
        public bool isACTEND
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("ACTEND")).ToList().Count == 1;
                }
            }
        }

        public bool isDETACHPRECHECK
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("DETACHPRECHECK")).ToList().Count == 1;
                }
            }
        }

        public bool isStartPrerequisites
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("start-prerequisites")).ToList().Count == 1;
                }
            }
        }

        public bool isFinishPrerequisites
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("finish-prerequisites")).ToList().Count == 1;
                }
            }
        }

        public bool isStartSystem
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("start-system")).ToList().Count == 1;
                }
            }
        }

        public bool isFinishSystem
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("finish-system")).ToList().Count == 1;
                }
            }
        }

        public bool isStartOptimize
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    return this.VMOutputRawData.Where(k => k.Contains("start-optimize")).ToList().Count == 1;
                }
            }
        }

        public bool isFinishOptimize
        {

            get
            {
                if (VMOutputRawData == null)
                {
                    return false;
                }
                else
                {
                    // The marker includes a trailing space, so only a line with "finish-optimize"
                    // followed by a space counts.
                    return this.VMOutputRawData.Where(k => k.Contains("finish-optimize ")).ToList().Count == 1;
                }
            }
        }

        /// <summary>
        /// Reads the single line carrying the padded GUID label and returns the rest uppercased;
        /// zero or several such lines give empty.
        /// </summary>
        public string NetworkAdapterGUID
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return string.Empty;
                }
                else
                {
                    var AdapterGUIDStr = this.VMOutputRawData.Where(k => k.Contains(@"    GUID             : ")).ToList();
                    if (AdapterGUIDStr.Count != 1)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return AdapterGUIDStr[0].Replace(@"    GUID             : ", "").ToUpper();
                    }
                }
            }
        }

        /// <summary>
        /// Requires exactly one line containing the indented "Bind" text and strips the
        /// REG_MULTI_SZ prefix, uppercasing the rest.
        /// </summary>
        public string NetworkBinding 
        { 
            get
            {
                if (VMOutputRawData == null)
                {
                    return string.Empty;
                }
                else
                {
                    var BindStr = this.VMOutputRawData.Where(k => k.Contains(@"    Bind")).ToList();
                    if (BindStr.Count != 1)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return BindStr[0].Replace(@"    Bind    REG_MULTI_SZ    ", "").ToUpper();
                    }
                }
            }
        }

        public string DefaultGateway
        {
            get
            {
                if (VMOutputRawData == null)
                {
                    return null;
                }
                else
                {
                    var DefaultGwStr = this.VMOutputRawData.Where(k => k.Contains("\tDefaultGateway:")).ToList();
                    if (DefaultGwStr.Count != 1)
                    {
                        _log.Warn(string.Format("The default gateway number is {0}", DefaultGwStr.Count));
                        return null;
                    }
                    else
                    {
                        return DefaultGwStr[0].Trim().Replace(@"DefaultGateway:", "").ToUpper().Trim();
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to true when either value is missing; otherwise both are uppercased, so the
        /// containment test ignores case.
        /// </summary>
        public bool isBindSamba
        {
            get
            {
                if (string.IsNullOrEmpty(NetworkAdapterGUID) || string.IsNullOrEmpty(NetworkBinding))
                {
                    return true;
                }
                else
                {
                    return NetworkBinding.Contains(NetworkAdapterGUID);
                }
            }
        }

        public string ISOFile { get; set; }

        /// <summary>
        /// Falls back to BaseTransfer.OuputFileLocation while unset or empty, as do ScpOutputFile
        /// and ScpDebugFile, so all three can resolve to the same path.
        /// </summary>
        public string SerialOuputFile
        {
            get {
                if (string.IsNullOrEmpty(sroutputfile))
                {
                   return BaseTransfer.OuputFileLocation;
                }
                else
                {
                    return sroutputfile;
                }
            }
            set { sroutputfile = value; }
        }

        public string ScpOutputFile
        {
            get
            {
                if (string.IsNullOrEmpty(scpoutputfile))
                {
                    return BaseTransfer.OuputFileLocation;
                }
                else
                {
                    return scpoutputfile;
                }
            }
            set { scpoutputfile = value; }
        }

        public string ScpDebugFile
        {
            get
            {
                if (string.IsNullOrEmpty(scpdebugfile))
                {
                    return BaseTransfer.OuputFileLocation;
                }
                else
                {
                    return scpdebugfile;
                }
            }
            set { scpdebugfile = value; }
        }

        /// <summary>
        /// Set to true by applyVMSetting only after every setting is handled and shared folders are
        /// removed; it is never reset to false here.
        /// </summary>
        private bool applyvmsuccess;
        public bool ApplyVMSuccess
        {

            set { applyvmsuccess = value; }
            get { return applyvmsuccess; }
        }

        private bool networkSuccess;
        public bool NetworkSuccess
        {
            set { networkSuccess = value; }
            get { return networkSuccess; }
        }

        /// <summary>
        /// The setting applyVMSetting is processing; after a failure it is the one recorded as not
        /// validated.
        /// </summary>
        public VMSetting CurrentVMSetting { get; set; }

        /// <summary>
        /// Every machine operation and info refresh goes through this instance, so it must be set
        /// before any VMInfo-based member or operation is used.
        /// </summary>
        public VBoxManage oVBoxManage;

        /// <summary>
        /// Leaves oVBoxManage and VMInfo null; members reading them throw NullReferenceException
        /// until they are assigned.
        /// </summary>
        public VM()
        {

        }

        public VM(VBoxManage oVBoxManage)
        {
            this.oVBoxManage = oVBoxManage;
        }

        /// <summary>
        /// Loads the machine's info immediately and makes sure the NAT network exists, so a failing
        /// ShowVMInfo makes construction fail.
        /// </summary>
        public VM(VBoxManage oVBoxManage, string vmname)
        {
            this.VMName = vmname;
            this.oVBoxManage = oVBoxManage;
            this.oVBoxManage.ShowVMInfo(VMName);
            this.VMInfo = oVBoxManage.DicVMInfo;
            addVAIPTNetwork();
        }

        public Dictionary<string, string> VMInfo { get; set; }

        public string VMName { get; set; }

        /// <summary>
        /// Report of settings handled by applyVMSetting, each with its Validated flag; it is
        /// appended to and never cleared here.
        /// </summary>
        public List<VMSetting> CurrentVMSettings = new List<VMSetting>();

        /// <summary>
        /// The order matters: ISOs are emptied before power-off, settings are applied to a stopped
        /// machine, and the refresh puts the new values into VMInfo before validateVM reads it.
        /// </summary>
        public void VM_Init(List<VMSetting> vmSettings)
        {
            //ensure that no cd is left on the vm
            dettachISO();
            //stop this vm if it is started
            if (this.isRunning())
            {
                this.stop();
            }
            //apply the vm setting according to the sandbox config file.
            this.applyVMSetting(vmSettings);
            //force to refresh the vm info
            this.refreshInfo();
            //validate this vm meets the requirements
            validateVM();
        }

        /// <summary>
        /// Write-only; stores the value as extradata on the machine, and any failure is logged at
        /// Info level and swallowed.
        /// </summary>
        public string VaiptVersion
        {
            set
            {
                try
                {
                    oVBoxManage.SetExtradata(VMName, VM.VAIPT_VERSION_NAME, value);
                }
                catch (Exception ex)
                {
                    _log.Info(string.Format("Apply VAIPT version failed:{0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// True when a forwarding rule other than the vaiptssh ones has the port as its fourth
        /// comma-separated field: "web,tcp,,8080,,80" matches port 8080 but not port 80.
        /// </summary>
        public bool hasHostForwardPort(int port)
        {
            Regex reg = new Regex(@"^.*,.*,.*," + port.ToString() + @",.*,.*$");
            var portList = VMInfo.Where(k => k.Key.Contains(VM.FORWARDING) && !k.Value.Contains("vaiptssh")).Select(k => k.Value.Replace("\"", "")).ToList();
            foreach (string item in portList)
            {
                if (reg.IsMatch(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Up to three attempts, each checking state with a fresh refresh and waiting 3 seconds
        /// after a miss; if still not running after the loop, it logs and throws.
        /// </summary>
        public void start(string name="")
        {
            if (string.IsNullOrEmpty(name))
            {
                name = VMName;
            }
            for (int retryTimes = 0; retryTimes < 3; retryTimes++)
            {
                oVBoxManage.StartVM(name);
                if  (isRunning())
                {
                    break;
                }
                Thread.Sleep(3000);
            }
            if (!isRunning())
            {
                _log.Error(name + " cannot power on");
                throw new Exception(string.Format(SbxWizard.Resources.Strings.UC_ProcessingSBX_StartVM_Error, name));
            }
        }

        /// <summary>
        /// Mirrors start with up to three stop attempts 3 seconds apart, then waits another 5
        /// seconds before the final check, which throws ValidationException.
        /// </summary>
        public void stop(string name="")
        {
            if (string.IsNullOrEmpty(name))
            {
                name = VMName;
            }
            for (int retryTimes = 0; retryTimes < 3; retryTimes++)
            {
                oVBoxManage.StopVM(name);
                if (!isRunning())
                {
                    break;
                }
                Thread.Sleep(3000);
            }
            // Give it 5 sec more to shutdown the machine
            Thread.Sleep(5000);
            if (isRunning())
            {
                _log.Error(name + " cannot power off");
                throw new ValidationException(string.Format("Unable to power off {0}, the sandbox validation was unsuccessful.", name));
            }
        }

        /// <summary>
        /// Failures are logged at Info level and not rethrown, so callers continue regardless.
        /// </summary>
        public void removeVAIPTNetwork()
        {
            try
            {
                oVBoxManage.RemoveNATNetwork(VM.VAIPTNATNET);
            }
            catch (Exception ex)
            {
                _log.Info(string.Format("Remove VAIPT network failed:{0}",ex.Message));
            }
        }

        /// <summary>
        /// Checks the existing NAT networks first so repeated calls do not add a duplicate;
        /// failures are logged and swallowed.
        /// </summary>
        public void addVAIPTNetwork()
        {
            try
            {
                if (!oVBoxManage.ListNatNets.Contains(VM.VAIPTNATNET))
                {
                    oVBoxManage.AddNATNetwork(VM.VAIPTNATNET, VM.VAIPT_NEWORK);
                }
            }
            catch (Exception ex)
            {
                _log.Info(string.Format("Add VAIPT network failed:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Recreates the output file as empty before attaching the port, so each run starts with no
        /// earlier serial output.
        /// </summary>
        public void AttachSerialPort()
        {
            try
            {
                if (System.IO.File.Exists(SerialOuputFile))
                {
                    System.IO.File.Delete(SerialOuputFile);
                }
                System.IO.File.WriteAllBytes(SerialOuputFile, new byte[0]);
                oVBoxManage.AttachSerialPort(VMName, SerialOuputFile);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void DetachSerialPort()
        {
            try
            {
                oVBoxManage.DetachSerialPort(VMName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes HardwareUUID back to the machine, which is the override when set, then refreshes
        /// so VMInfo shows the applied value.
        /// </summary>
        public void applyHWuuid()
        {
            try
            {
                VMSetting hwuuidSetting = new VMSetting();
                hwuuidSetting.ModifyvmItem = VM.HARDWAREUUID;
                hwuuidSetting.Value = this.HardwareUUID;
                oVBoxManage.ApplyVMSetting(VMName, hwuuidSetting);
                this.refreshInfo();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Renames the first IDE controller to IDE so that key-based lookups such as HddUuid's
        /// IDE-p-d pattern find its slots; when the name already matches or no IDE controller
        /// exists, nothing changes.
        /// </summary>
        public void applyStorages()
        {
            try
            {
                if (this.StoragecontrolleIDEName != VM.IDE)
                {
                    oVBoxManage.ModifyStorageControllerName(VMName,
                                            this.StoragecontrolleIDEName, VM.IDE);
                    this.refreshInfo();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Applies GraphicsControllerType as the graphicscontroller setting and refreshes VMInfo.
        /// </summary>
        public virtual void applyGraphics()
        {
            try
            {
                VMSetting graphicsSetting = new VMSetting();
                graphicsSetting.ModifyvmItem = "graphicscontroller";
                graphicsSetting.Value = this.GraphicsControllerType;
                oVBoxManage.ApplyVMSetting(VMName, graphicsSetting);
                this.refreshInfo();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Gives the machine a new UUID by editing its settings XML, then re-registers it; the
        /// loaded document stays available to the caller through the ref parameter.
        /// </summary>
        public void applyMachineuuid(ref XmlDocument vboxfile)
        {
            try
            {
                if (!File.Exists(this.CfgFile))
                {
                    throw new FileNotFoundException(string.Format(@"{0} is not found for {1}",this.CfgFile, this.VMName));
                }

                // Without a resolver the XmlDocument does not fetch external resources referenced
                // by the file while loading it.
                vboxfile.XmlResolver = null;
                vboxfile.Load(this.CfgFile);
                XmlNode node = vboxfile.DocumentElement;
                if (node.FirstChild.Attributes["uuid"] != null)
                {
                    // Replaces the uuid attribute on the first child of the root element with a
                    // fresh braced GUID, then saves; without that attribute the file is left
                    // unchanged but re-registration still happens.
                    node.FirstChild.Attributes["uuid"].Value = "{" + System.Guid.NewGuid().ToString() + "}";
                    vboxfile.Save(CfgFile);
                }
                // CfgFile is still read from the cached VMInfo here, since refreshInfo only runs
                // after the machine is registered again.
                oVBoxManage.UnRegistervm(VMName);
                oVBoxManage.Registervm(CfgFile);
                this.refreshInfo();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Detaches and reattaches the primary disk at the same slot: an IDEDeviceMap entry of
        /// "0-1" gives port 0, device 1; the second HddUuid read uses VMInfo from before the detach
        /// because nothing refreshes in between.
        /// </summary>
        public void recoverMediaRegistry()
        {
            try
            {
                string[] temp = this.IDEDeviceMap[this.HddUuid].Split('-');
                string port = temp[0];
                string device = temp[1];
                oVBoxManage.DetachHDD(VMName, StoragecontrolleIDEName, port, device);
                oVBoxManage.AttachHDD(VMName, StoragecontrolleIDEName, HddUuid, port, device);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Splits a brand of exactly 47 characters into four-character groups and sends the hex
        /// values, grouped by CPUID leaf, to oVBoxManage; any other length, or an empty brand, does
        /// nothing.
        /// </summary>
        public void applyCPUInfo()
        {
            try
            {

                if (!string.IsNullOrEmpty(cpuBrand))
                {
                    if (cpuBrand.Length == 47)
                    {
                        char[] chars = cpuBrand.ToCharArray();
                        string[] leaves = new string[] { "80000002", "80000003", "80000004" };

                        var cpuidDic = new Dictionary<string, List<string>>();
                        for (int i = 0; i < chars.Length; i = i + 4)
                        {
                            int count = 4;
                            // With 47 characters the last group starts at index 44 and holds only
                            // 3 characters, so leaf 80000004 gets a final value of 6 hex digits.
                            if (i + 4 > chars.Length) { count = chars.Length - i; }

                            // Each CPUID leaf takes four groups (16 characters). i = 0..12 maps to
                            // leaf 80000002, i = 16..28 to 80000003, and i = 32..44 to 80000004.
                            // Within a leaf the groups fill eax, ebx, ecx and edx in turn.
                            var leaf = leaves[i / 4 / 4];

                            // Each group's bytes are reversed before hex conversion: "Inte" gives
                            // 49 6E 74 65, reversed to 65746e49 after dashes are removed and it is
                            // lowercased.
                            var cpuID = BitConverter.ToString(new List<char>(chars).GetRange(i, count).Select(c => (byte)c).Reverse().ToArray());

                            if (!cpuidDic.ContainsKey(leaf))
                            {
                                cpuidDic[leaf] = new List<string>();
                            }
                            cpuidDic[leaf].Add(cpuID.Replace("-", string.Empty).ToLower());
                        }

                        oVBoxManage.ApplyCPUBrand(VMName, cpuidDic);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Removes the brand values set by applyCPUInfo; errors propagate to the caller.
        /// </summary>
        public void resetCPUInfo()
        {
            try
            {
                oVBoxManage.RemoveCPUBrand(VMName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Applies a setting built for nic1 with the value nat, without refreshing VMInfo
        /// afterwards.
        /// </summary>
        public void applyNATNetwork()
        {
            try
            {
                VMSetting natnet = new VMSetting("nic1", "nat", 0, null, "nic1", "NIC");
                oVBoxManage.ApplyVMSetting(this.VMName, natnet);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the snapshot fails; with dedupe on, matching the
        /// current snapshot name skips the call, but that name is lowercased, so only an
        /// all-lowercase snpname can match.
        /// </summary>
        public bool takeSnapshot(string snpname, bool dedupe = true)
        {
            try
            {
                if (dedupe && CurrentSnapshotName == snpname)
                {
                    return true;
                }
                oVBoxManage.TakeSnapshot(VMName, snpname);
                this.refreshInfo();
                return true;
            }
            catch (Exception ex)
            {
                _log.Info(string.Format("take {0} snapshot {1} failed:{2}", VMName, snpname, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Reports failure through the return value and an Info log rather than an exception;
        /// restoreSnapshot follows the same rule.
        /// </summary>
        public bool removeSnapshot(string snpname)
        {
            try
            {
                oVBoxManage.DeleteSnapshot(VMName, snpname);
                this.refreshInfo();
                return true;
            }
            catch (Exception ex)
            {
                _log.Info(string.Format("Delete {0} snapshot {1} failed:{2}", VMName, snpname, ex.Message));
                return false;
            }
        }

        public bool restoreSnapshot(string snpname)
        {
            try
            {
                oVBoxManage.RestoreSnapshot(VMName, snpname);
                this.refreshInfo();
                return true;
            }
            catch (Exception ex)
            {
                _log.Info(string.Format("Restore {0} snapshot {1} failed:{2}", VMName, snpname, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Queries disk info for every VMDK and then every VDI image; the first failure is logged
        /// and stops the rest without being rethrown.
        /// </summary>
        private void showAllHDInfo()
        {
            try 
            {
                foreach (string vmdk in VMDKFileList)
                {
                    this.oVBoxManage.ShowHDInfo(vmdk);
                }
                foreach (string vdi in VDIFileList)
                {
                    this.oVBoxManage.ShowHDInfo(vdi);
                }

            }
            catch (Exception ex)
            {
                _log.Error(string.Format("Show disk info failed, reason:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Applies each setting that passes the OS filter and names an existing VMInfo key,
        /// recording it as validated, then removes the machine's shared folders; a failure records
        /// the current setting as not validated and rethrows.
        /// </summary>
        private void applyVMSetting(List<VMSetting> settings)
        {
            try
            {
                foreach (VMSetting setting in settings)
                {

                    CurrentVMSetting = setting;
                    //check os type
                    if (setting.OS != null)
                    {
                        // Entries starting with ! are exclusions; when any exist the inclusions
                        // are ignored, so ["!windows"] applies on ubuntu_64, while ["windows"]
                        // applies only where OSType contains windows.
                        var excludeOS = setting.OS.Where(s => s.StartsWith("!")).Select(s => s.Replace("!", "")).ToList();
                        var includeOS = setting.OS.Where(s => !s.StartsWith("!")).ToList();

                        if (excludeOS.Count > 0)
                        {
                            if (excludeOS.Where(s => this.OSType.ToLower().Contains(s.ToLower())).Count() > 0)
                            {
                                continue;
                            }
                        } 
                        else
                        {
                            // A non-null but empty OS list also lands here with no inclusions and
                            // therefore skips the setting.
                            if (includeOS.Where(s => this.OSType.ToLower().Contains(s.ToLower())).Count() == 0)
                            {
                                continue;
                            }
                        }
                    }

                    // Settings whose Item is not a VMInfo key are neither applied nor added to
                    // CurrentVMSettings.
                    if (VMInfo.ContainsKey(setting.Item))
                    {
                        if (VMInfo[setting.Item] != setting.Value)
                        {
                            // When VT detection reports it disabled, the hwvirtex value is forced
                            // to off before applying, and the changed value stays in the recorded
                            // setting.
                            if (setting.Item.ToLower() == "hwvirtex")
                            {
                                if (SbxWizard.View.VboxDetection.IsEnableVT == false)
                                {
                                    setting.Value = "off";
                                }
                            }
                            oVBoxManage.ApplyVMSetting(this.VMName, setting);
                        }
                        // A setting whose value already matched is recorded as validated without
                        // being applied.
                        CurrentVMSetting.Validated = true;
                        this.CurrentVMSettings.Add(CurrentVMSetting);
                    }
                }
                this.oVBoxManage.RemoveSharedFolder(this.VMName, this.SharedFolderNameMachineList);
                ApplyVMSuccess = true;
            }
            catch (Exception ex)
            {
                //add failed settings for report
                CurrentVMSetting.Validated = false;
                // The failing setting is added to the report before the exception is rethrown, so
                // the report keeps the settings handled before it.
                this.CurrentVMSettings.Add(CurrentVMSetting);
                throw ex;
            }
        }

        /// <summary>
        /// Every VMInfo-based property reads the dictionary replaced here, so changes made through
        /// oVBoxManage show up only after this call.
        /// </summary>
        public void refreshInfo()
        {
            this.oVBoxManage.ShowVMInfo(VMName);
            this.VMInfo = oVBoxManage.DicVMInfo;
        }

        /// <summary>
        /// Refreshes on every call so the state is current, and logs it before comparing with
        /// "running".
        /// </summary>
        public bool isRunning()
        {
            refreshInfo();
            _log.Info(string.Format("{0} state is {1}", VMName, VMState));
            return (VMState.ToLower() == "running");
        }

        /// <summary>
        /// Switches every slot holding an .iso to an empty drive, keeping the drive itself; a
        /// failure is logged and rethrown.
        /// </summary>
        public virtual void dettachISO()
        {
            try
            {
                foreach (string ISODevice in AttachISODevice)
                {
                    _log.Info("Find an attached ISO, try to deattach it..");
                    oVBoxManage.AttachISO(VMName, ISODevice, VM.ControllerType.emptydrive.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error happened when trying to dettaching iso: " + ex.Message);
                throw ex;
            }
        }
       
        /// <summary>
        /// Requires ISOFile to name an existing file, empties any inserted ISO, then inserts it
        /// into the first empty drive at the secondary master slot; without such a drive nothing is
        /// attached and no error is raised.
        /// </summary>
        protected void attachISO()
        {
            if (string.IsNullOrEmpty(this.ISOFile))
            {
                throw new NullReferenceException("Try to attach a empty ISO");
            }

            if (!System.IO.File.Exists(this.ISOFile))
            {
                throw new FileNotFoundException("Not found ISO file: " + this.ISOFile);
            }

            try 
            {
                dettachISO();
                // Waits 5 seconds and refreshes so EmptyCDROMDevice sees the drives that were just
                // emptied.
                Thread.Sleep(5000);
                refreshInfo();
                if (EmptyCDROMDevice.Count > 0)
                {
                    this.oVBoxManage.AttachISO(VMName, EmptyCDROMDevice[0], this.ISOFile);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Adds an empty drive at the given port and device on the current IDE controller: port
        /// "1", device "0" with controller IDE gives IDE-1-0.
        /// </summary>
        private void addEmptyCDDevice(string port, string device)
        {
            try 
            {
                string dvdDeviceName = string.Format("{0}-{1}-{2}", StoragecontrolleIDEName, port, device);
                _log.Info("Add a new dvddrive into " + dvdDeviceName);
                this.oVBoxManage.AttachISO(VMName, dvdDeviceName, VM.ControllerType.emptydrive.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Passes none for each empty drive on an IDE slot, which removes the drive rather than
        /// emptying it.
        /// </summary>
        private void removeAllEmptyCDDevice()
        {
            try
            {
                foreach (string ISODevice in AllEmptyCDROMDevice)
                {
                    _log.Info("Find an CDROM device, try to remove it..");
                    oVBoxManage.AttachISO(VMName, ISODevice, VM.ControllerType.none.ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Falls back to a hard stop when GracefulShutdown returns false, then starts the machine
        /// without waiting for the state to change.
        /// </summary>
        protected void reboot()
        {
            try
            {
                if (!oVBoxManage.GracefulShutdown(VMName))
                {
                    oVBoxManage.StopVM(VMName);
                }
                oVBoxManage.StartVM(VMName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Base implementation does nothing; subclasses may override it.
        /// </summary>
        public virtual void refreshVMOutput()
        { 
        
        }
        
        /// <summary>
        /// Checks in order an IDE controller, at least one VDI or VMDK disk and exactly one
        /// connected NIC, throwing ValidationException on the first failure; a missing drive at
        /// IDE-1-0 is rebuilt before it counts as an error.
        /// </summary>
        private void validateVM()
        {
            //validate ide controller
            if (!hasIDE)
            {
                throw new ValidationException(SbxWizard.Resources.Strings.Error_Validataion_NotFound_IDE);
            }
            //validate hardisk
            if ((!hasVDI) && (!hasVMDK))
            {
                throw new ValidationException(SbxWizard.Resources.Strings.Error_Validataion_NotFound_VMDK);
            }

            //validate network
            if (!hasOneNic)
            {
                throw new ValidationException(SbxWizard.Resources.Strings.Error_Validataion_NotFound_One_NIC);
            }

            //validate cdrom
            if (!hasCDROM)
            {
                _log.Warn("Not found the dvd drive on Secondary Master, try to add it");
                _log.Info("Try to find the other empty CDROM and remove them");
                // All empty drives are removed first so that only the new one at port 1 device 0
                // remains; the refresh lets hasCDROM see it.
                removeAllEmptyCDDevice();
                addEmptyCDDevice("1", "0");
                refreshInfo();
                if (!hasCDROM)
                {
                    throw new ValidationException(SbxWizard.Resources.Strings.Error_Validataion_NotFound_CDROM);
                }
            }

        }

        /// <summary>
        /// Base implementations of the checks do nothing; subclasses may override them.
        /// </summary>
        public virtual void VM_PreChk(int timeout)
        { 

        }

        public virtual void VM_SysChk(int timeout, CallBack callback = null)
        { 
        
        }

        public virtual void VM_ActChk(int timeout)
        { 
        
        }
    }
}
