/*
 * Records the outcome of checking a virtual machine's OS, hardware, software, Office suites, Linux
 * settings and packages, as one Validation object per checked item plus success flags and error
 * text. PrecheckSandbox, ValidateSandbox and ValidateLinuxSandbox read prefixed "name:status"
 * lines gathered on a VM object, parse them, and update the matching Validation items in place.
 * CheckSandboxActivation, SkipSandboxActionCheck and ResetAntiEvation then adjust the OS and
 * Office items for licensing. Office items are found by reflection, by joining OfficeConsts
 * prefixes and versions into property names, so those properties must keep their names. Validation
 * and its subclasses turn a status line into CheckedResult, Valid, Value and Msg, and Message
 * builds the report text from them. Every Validation shares one static code page, which each
 * validate pass sets from the VM first and which decides how Software and OS values are re-encoded
 * when read.
 */
using SbxWizard.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Libs.interfaces;
using System.Text.RegularExpressions;

namespace SbxWizard.Libs.sandbox
{
    public class Results
    {
        /// <summary>
        /// Each key is a regular expression tested against a lowercased OS name.
        /// getValidatedLinuxOSType accepts a Linux OS only if some key matches, and
        /// getMatchedISOMD5 returns the value paired with the first matching key in the
        /// dictionary's enumeration order. Keys are written in lowercase because names are
        /// lowercased before matching, so an uppercase letter in a key could never match.
        /// </summary>
        public static Dictionary<string, string> LinuxOSTypeRegexToISOMD5 = new Dictionary<string, string>()
        {
            { @"centos.+7\.8.*","zW+gQdqihEtLX9CLqiO1qQ==" },
            { @"red\shat.+7\.9.*","U5ExdtIZoCVQ/00XVrDw+A==" },
            { @"red\shat.+8\.3.*","LDGCHUHQCKL+OJIQH7P1/Q==" },
            { @"^ubuntu(?:-server)?.+20\.04\.6.*","" }
        };

        /// <summary>
        /// These are bit flags: every member except Overview is a distinct power of two, so an item
        /// can carry several, as the Office fields do with Software | OfficeApp (4 | 128 = 132).
        /// Overview is 0, so a bitwise AND can't detect it. Validation.Value tests only the
        /// Software (4) and OS (64) bits to decide whether to re-encode text.
        /// </summary>
        [Flags]
        public enum Category
        {
            Overview = 0,
            Hardware = 1,
            Accounts = 2,
            Software = 4,
            System = 8,
            Optimization = 16,
            Other = 32,
            OS = 64,
            OfficeApp = 128,
            Package = 256,
        }

        /// <summary>
        /// This enum is not marked as flags, yet the code tests it with (severity &amp; SERIOUS) !=
        /// 0. With INFO = 0, WARNING = 1 and SERIOUS = 2, that test is true only for SERIOUS (2
        /// &amp; 2 = 2, while 1 &amp; 2 = 0).
        /// </summary>
        public enum Severity
        {
            INFO,
            WARNING,
            SERIOUS,
        }

        public enum OfficeInstallCase
        {
            none,
            MSOnly,
            WPSOnly,
            All,
        }

        public enum OSCategory
        {
            None,
            Linux,
            Windows
        }

        public enum MultiPartErrorReason
        {
            none,
            vmNotFound,
            unexpect,
            vboxError,
        }
        public int SSHport;
        public string SSHip = "";
        public List<Validation> validations;
        public MultiPartErrorReason MulitPartErrorType { get; set; }
        /// <summary>
        /// Derived from the three Office success flags. If IsOfficeSuccess is true and
        /// IsMSOfficeSuccess is false, it gives WPSOnly. If both are true and IsWPSOfficeSuccess is
        /// also true, it gives All. Every other combination, including IsOfficeSuccess false, falls
        /// through to MSOnly, and none is never returned. With the default flags (all true) the
        /// result is All.
        /// </summary>
        public OfficeInstallCase OfficeInstallType
        {
            get
            {
                if (IsOfficeSuccess)
                {
                    if(!IsMSOfficeSuccess) return OfficeInstallCase.WPSOnly;
                    else if(IsWPSOfficeSuccess) return OfficeInstallCase.All;
                }
                return OfficeInstallCase.MSOnly;
            }
        }
        /// <summary>
        /// True whenever MulitPartErrorType holds any reason other than none; the same value also
        /// picks the text that ErrMsgPrefix returns.
        /// </summary>
        public bool IsMultiPartError
        {
            get
            {
                return MulitPartErrorType != MultiPartErrorReason.none;
            }
        }
        public bool IsVMSettingError { get; set; }
        /// <summary>
        /// The three Office flags start true. In this class they are assigned only in
        /// ValidateSandbox, from an Office entry whose display text is exactly "Office",
        /// "Microsoft" or "Kingsoft", so a VM that reports no such entry keeps them true.
        /// </summary>
        public bool IsOfficeSuccess { get; set; } = true;
        public bool IsMSOfficeSuccess { get; set; } = true;
        public bool IsWPSOfficeSuccess { get; set; } = true;

        public string ValidationErrMessage { get; set; }

        /// <summary>
        /// ValidateLinuxSandbox replaces all three lists on every call. The optional settings are
        /// the WARNING-level ones, the required settings decide the LinuxSystemSettings summary,
        /// and the required packages are rebuilt from the VM's package lines.
        /// </summary>
        public List<Validation> optionalSystemSettingsValidations = new List<Validation>();
        public List<Validation> requiredSystemSettingsValidations = new List<Validation>();
        public List<Validation> requiredPackagesValidations = new List<Validation>();

        private bool _IsPrepareActionFinish = true;
        /// <summary>
        /// Summary items for the Linux report. ValidateLinuxSandbox sets their CheckedResult, Valid
        /// and Value from the per-setting and per-package results rather than from a status line of
        /// their own.
        /// </summary>
        private Validation _linuxSystemSetting = new Validation(Strings.Report_Item_Linux_System_Settings, Category.System, Severity.SERIOUS);
        private Validation _linuxDebuginfoPackage = new Validation(Strings.Report_Item_Linux_DebugInfo_Packages, Category.Package, Severity.SERIOUS);
        private Validation _linuxRegularPackage = new Validation(Strings.Report_Item_Linux_Regular_Packages, Category.Package, Severity.SERIOUS);
        /// <summary>
        /// The labels of these setting items also serve as search text.
        /// SystemSettingValidation.validate finds its status line by a case-insensitive substring
        /// match on the label, so renaming a label changes which line it reads. Severity decides
        /// whether the validator's answer counts.
        /// </summary>
        private Validation _kdump = new SystemSettingValidation("Kdump", Category.System, Severity.WARNING);
        private Validation _ntp = new SystemSettingValidation("NTP", Category.System, Severity.WARNING);
        private Validation _grubTimeout = new SystemSettingValidation("Grub Timeout", Category.System, Severity.WARNING);
        private Validation _locationService = new SystemSettingValidation("Location Service", Category.System, Severity.WARNING);
        private Validation _osAutoUpdate = new SystemSettingValidation("OS Auto Update", Category.System, Severity.WARNING);
        private Validation _selinux = new SystemSettingValidation("SELinux", Category.System, Severity.SERIOUS);
        private Validation _sshd = new SystemSettingValidation("SSHD", Category.System, Severity.SERIOUS);
        private Validation _register = new SystemSettingValidation("Registration", Category.System, Severity.SERIOUS);
        private List<VMSetting> _currentvmsettings = new List<VMSetting>();
        /// <summary>
        /// Overview items have category 0, so the Value getter returns their text without
        /// re-encoding.
        /// </summary>
        private Validation _tempvmname = new Validation("Temp vm name", Category.Overview);
        private Validation _sourcevmname = new Validation(Strings.Report_VM_Name, Category.Overview);
        private Validation _targetvmname = new Validation(Strings.Report_VM_Name, Category.Overview);
        private Validation _sourceovaname = new Validation(Strings.Report_Original_Image_File, Category.Overview);
        private Validation _targetovaname = new Validation(Strings.Report_Image_File, Category.Overview);
        private Validation _completed = new Validation(Strings.Report_Completed, Category.Overview);
        /// <summary>
        /// Hardware items get a fixed ErrMsg at construction, so whenever one is not valid, Message
        /// reports that text ahead of any Msg.
        /// </summary>
        private Validation _ide = new Validation(Strings.Report_HW_IDE_Controller, Category.Hardware, Severity.SERIOUS, Strings.Error_Validataion_NotFound_IDE);
        private Validation _cdrom = new Validation(Strings.Report_HW_DVD_Drive, Category.Hardware, Severity.SERIOUS, Strings.Error_Validataion_NotFound_CDROM);
        private Validation _disk = new Validation(Strings.Report_VM_VMDK_File, Category.Hardware, Severity.SERIOUS, Strings.Error_Validataion_NotFound_VMDK);
        private Validation _nic = new Validation(Strings.Report_HW_Network_Interface_Card, Category.Hardware, Severity.SERIOUS, Strings.Error_Validataion_NotFound_One_NIC);
        private Validation _cpubrand = new Validation("CPU brand", Category.Hardware, Severity.INFO);
        private Validation _vboxova = new Validation(Strings.Report_VM_OVA_File, Category.Overview, Severity.SERIOUS);
        /// <summary>
        /// ValidateLinuxSandbox replaces this item with a new OSTypeValidation. ValidateSandbox,
        /// CheckSandboxActivation and IsWindowsXP work on the object already held, so one must be
        /// assigned before they run.
        /// </summary>
        private Validation _ostype;
        private OSCategory _oscategory;
        private Validation _osbit = new Validation("OS bit length", Category.Overview, Severity.SERIOUS);
        private Validation _vmsettings = new Validation(Strings.Report_VM_Settings, Category.Overview, Severity.SERIOUS);
        /// <summary>
        /// One item per Microsoft Office suite or app and version. The properties over them
        /// (MSOffice2003 through MSPub365) are looked up by name through reflection, so each field
        /// and property pair must stay matched to the OfficeConsts prefixes and versions. All start
        /// with the same label and SERIOUS severity; ValidateSandbox writes the reported display
        /// name into Value.
        /// </summary>
        private Validation _msoffice2003 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel2003 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt2003 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword2003 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub2003 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msoffice2007 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel2007 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt2007 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword2007 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub2007 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msoffice2010 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel2010 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt2010 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword2010 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub2010 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msoffice2013 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel2013 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt2013 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword2013 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub2013 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msoffice2016 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel2016 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt2016 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword2016 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub2016 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msoffice2019 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel2019 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt2019 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword2019 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub2019 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msoffice2021 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel2021 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt2021 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword2021 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub2021 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msoffice2024 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel2024 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt2024 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword2024 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub2024 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msoffice365 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msexcel365 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msppt365 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _msword365 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        private Validation _mspub365 = new Validation(Strings.Report_SW_Office, Category.Software | Category.OfficeApp, Severity.SERIOUS);
        /// <summary>
        /// Catch-all Office item. ValidateSandbox uses it for an Office entry from neither
        /// Microsoft nor Kingsoft and later overwrites its Value with the installed Microsoft
        /// versions. CheckSandboxActivation sets its licence state.
        /// </summary>
        private Validation _office = new Validation(Strings.Report_SW_Office, Category.Software, Severity.SERIOUS);

        /// <summary>
        /// ValidateSandbox reaches the WPS items through reflection using the values of
        /// OfficeConsts.WPSWps, WPSWpp and WPSEt, so these property names must equal those
        /// constants.
        /// </summary>
        private Validation _wpswps = new Validation(Strings.Report_SW_Office, Category.Software, Severity.SERIOUS);
        private Validation _wpswpp = new Validation(Strings.Report_SW_Office, Category.Software, Severity.SERIOUS);
        private Validation _wpset = new Validation(Strings.Report_SW_Office, Category.Software, Severity.SERIOUS);
        private Validation _adobereader = new Validation(Strings.Report_SW_Adobe_Reader, Category.Software, Severity.WARNING);
        private Validation _adobeflash = new Validation(Strings.Report_SW_Adobe_Flash, Category.Software, Severity.WARNING);
        private Validation _bitlocker = new Validation(Strings.Report_SW_BitLocker, Category.Software, Severity.SERIOUS);
        private Validation _browser = new Validation(Strings.Report_SW_Browser, Category.Software, Severity.SERIOUS);
        private Validation _dotnet = new Validation(Strings.Report_SW_Net_Framework, Category.Software, Severity.SERIOUS);
        private Validation _jre = new Validation(Strings.Report_SW_Java_Run_Enviroment, Category.Software, Severity.WARNING);
        private Validation _proxy = new Validation("Proxy", Category.Software, Severity.WARNING);
        private Validation _activation = new Validation(Strings.Report_SW_Windows_Activation, Category.System, Severity.WARNING);
        private Validation _bindsmb = new Validation(Strings.Report_OS_MS_Server, Category.System, Severity.SERIOUS);



        public Results() { }

        /// <summary>
        /// Seeds the Value of the three overview name items. An empty string stored here reads back
        /// later as the bracketed not-checked text.
        /// </summary>
        public Results(string sourcevm, string sourceova, string tempvm)
        {
            SourceVMName.Value = sourcevm;
            SourceOVAName.Value = sourceova;
            TempVMName.Value = tempvm;
        }

        public List<VMSetting> CurrentVMSettings
        {
            get
            {
                return _currentvmsettings;
            }
            set
            {
                _currentvmsettings = value;
            }
        }

        /// <summary>
        /// Tests for "xp" anywhere in the lowercased OS name; OSType must be assigned first. An
        /// empty name reads back as the bracketed not-checked text, so the test then runs against
        /// that text.
        /// </summary>
        public bool IsWindowsXP
        {
            get
            {
                return OSType.Value.ToLower().Contains("xp");
            }
        }

        /// <summary>
        /// True when either of the 2003 or 2007 suite items is valid; each item's Valid is derived
        /// from its CheckedResult the first time it is read.
        /// </summary>
        public bool HasOffice2003and2007 
        {
            get
            {
                return MSOffice2003.Valid || MSOffice2007.Valid;
            }
        }

        /// <summary>
        /// Gives "365" only when the Office 365 suite item is valid, and an empty string otherwise,
        /// including when a 365 app was reported but the suite entry was not.
        /// </summary>
        public string UnsupportedOfficeVersion 
        {
            get
            {
                if (MSOffice365.Valid)
                {
                    return "365";
                }
                return string.Empty;
            }        
        }

        /// <summary>
        /// The database entry ID of the exported dataless DDD's image
        /// </summary>
        public string DDDImageGUID { get; set; }

        public long ExportOVASize { get; set; }
        public string centosISOPath { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsValidationSuccess { get; set; }
        public bool IsAntiEvasionSuccess { get; set; }
        public bool IsActivationSuccess { get; set; }
        public bool IsSkipActivation { get; set; }
        public bool IsResetActivation { get; set; }
        public bool IsExportSuccess { get; set; }
        public bool IsPrepareActionFinish
        {
            get
            {
                return _IsPrepareActionFinish;
            }
            set
            {
                _IsPrepareActionFinish = value;
            }
        }

        public PrepareAction CurrentAction { get; set; }


        public string Msg { get; set; }
        public string ErrMsg { get; set; }
        /// <summary>
        /// Error reponse contains "Support" for feedback, and link to corresponding log file path
        /// </summary>
        public string ErrMsgPrefix
        {
            // Picks the prefix from the multi-part error reason. unexpect and vboxError return
            // fixed resource texts, vmNotFound formats the temp VM name into its resource text,
            // and none falls back to ErrMsg as stored.
            get
            {
                switch (MulitPartErrorType)
                {
                    case MultiPartErrorReason.unexpect:
                        return Strings.Unexpect_Error_FindSupport_Prefix;
                    case MultiPartErrorReason.vboxError:
                        return Strings.Vbox_Error_FindSupport_Prefix;
                    case MultiPartErrorReason.vmNotFound:
                        return string.Format(Strings.Error_VM_NotFound_Prefix, TempVMName.Value);
                    default:
                        return ErrMsg;
                }
            }
        }

        public string ExportErrMsg { get; set; }
        public int ExitCode { get; set; }
        public string DetailStatus { get; set; }
        public bool IsSupportBitLocker { get; set; }

        /// <summary>
        /// The Validation properties from here on are plain accessors over the fields above.
        /// Assigning a new item through one of them changes which object every later check writes
        /// into.
        /// </summary>
        public Validation LinuxSystemSettings
        {
            get { return _linuxSystemSetting; }
            set { _linuxSystemSetting = value; }
        }

        public Validation LinuxDebugInfoPackages
        {
            get { return _linuxDebuginfoPackage; }
            set { _linuxDebuginfoPackage = value; }
        }

        public Validation LinuxRegularPackages
        {
            get { return _linuxRegularPackage; }
            set { _linuxRegularPackage = value; }
        }

        public Validation KDUMP
        {
            get { return _kdump; }
            set { _kdump = value; }
        }

        public Validation NTP
        {
            get { return _ntp; }
            set { _ntp = value; }
        }

        public Validation GRUBTIMEOUT
        {
            get { return _grubTimeout; }
            set { _grubTimeout = value; }
        }

        public Validation LOCATIONSERVICE
        {
            get { return _locationService; }
            set { _locationService = value; }
        }

        public Validation OSAUTOUPDATE
        {
            get { return _osAutoUpdate; }
            set { _osAutoUpdate = value; }
        }

        public Validation SELINUX
        {
            get { return _selinux; }
            set { _selinux = value; }
        }

        public Validation SSHD
        {
            get { return _sshd; }
            set { _sshd = value; }
        }

        public Validation REGISTER
        {
            get { return _register; }
            set { _register = value; }
        }

        public Validation TempVMName
        {
            get { return _tempvmname; }
            set { _tempvmname = value; }
        }

        public Validation SourceVMName
        {
            get { return _sourcevmname; }
            set { _sourcevmname = value; }
        }

        public Validation TargetVMName
        {
            get { return _targetvmname; }
            set { _targetvmname = value; }
        }

        public Validation SourceOVAName
        {
            get { return _sourceovaname; }
            set { _sourceovaname = value; }
        }

        public Validation TargetOVAName
        {
            get { return _targetovaname; }
            set { _targetovaname = value; }
        }

        public Validation Completed
        {
            get { return _completed; }
            set { _completed = value; }
        }

        public Validation IDE
        {
            get { return _ide; }
            set { _ide = value; }
        }

        public Validation CDROM
        {
            get { return _cdrom; }
            set { _cdrom = value; }
        }

        public Validation DISK
        {
            get { return _disk; }
            set { _disk = value; }
        }

        public Validation NIC
        {
            get { return _nic; }
            set { _nic = value; }
        }

        public Validation CPUBrand
        {
            get { return _cpubrand; }
            set { _cpubrand = value; }
        }

        public Validation VBoxOVA
        {
            get { return _vboxova; }
            set { _vboxova = value; }
        }

        public Validation OSType
        {
            get { return _ostype; }
            set { _ostype = value; }
        }
        public OSCategory osCategory
        {
            get { return _oscategory; }
            set { _oscategory = value; }
        }

        public Validation OSBit
        {
            get { return _osbit; }
            set { _osbit = value; }
        }

        public Validation VMsettings
        {
            get { return _vmsettings; }
            set { _vmsettings = value; }
        }

        /// <summary>
        /// Builds a fresh dictionary on every read. It pairs each OfficeConsts version with each
        /// Microsoft prefix and fetches the property of that combined name by reflection; the key
        /// "MSWord2016", for example, maps to the MSWord2016 item. The values are the live items,
        /// so changes made through them reach this object. Each combined name must resolve to a
        /// public property of Results, because GetProperty returns null otherwise and GetValue then
        /// throws.
        /// </summary>
        public Dictionary<string, Validation> MSofficeApps
        {
            get
            {
                Dictionary<string, Validation> apps = new Dictionary<string, Validation>();
                if (apps.Count() == 0)
                {
                    List<string> appPrefixes = new List<string>
                    { 
                        OfficeConsts.MSOffice,
                        OfficeConsts.MSExcel, 
                        OfficeConsts.MSPpt,
                        OfficeConsts.MSWord,
                        OfficeConsts.MSPub 
                    };
                    foreach (string ver in OfficeConsts.officeVers)
                    {
                        foreach (string app in appPrefixes)    //Office, Excel, Ppt, Word, Pub
                        { 
                            string propertyName = app + ver;
                            Validation validation = (Validation)typeof(Results).GetProperty(propertyName).GetValue(this, null);
                            apps.Add(propertyName, validation);
                        }
                    }
                }
                return apps;
            }
        }

        /// <summary>
        /// Maps an Office display name to a validation name through two parallel lists: the first
        /// display word found in the input, tested in list order, picks the constant at the same
        /// index. For example, "Microsoft PowerPoint 2016" matches "PowerPoint" at index 1 and
        /// returns OfficeConsts.MSPpt. Matching is case-sensitive, and the method returns null when
        /// no word is found. Both lists must keep the same length and order.
        /// </summary>
        private string getOfficeAppName(string input)
        {
            var displayNames = new System.Collections.Generic.List<string>
            {
                "Excel",
                "PowerPoint",
                "Word",
                "Publisher",
                "Writer",
                "Presentation",
                "Spreadsheets"
            };
            var matchedValidationName = new System.Collections.Generic.List<string>
            {
                OfficeConsts.MSExcel,
                OfficeConsts.MSPpt,
                OfficeConsts.MSWord,
                OfficeConsts.MSPub,
                OfficeConsts.WPSWps,
                OfficeConsts.WPSWpp,
                OfficeConsts.WPSEt
            };
            for (int i = 0; i < displayNames.Count(); i++)
            {
                if (input.Contains(displayNames[i])) return matchedValidationName[i];
            } 
            return null;
        }

        /// <summary>
        /// Returns the first version in OfficeConsts.officeVers that occurs anywhere in the input,
        /// or null if none does; list order decides which version wins when a name contains
        /// several.
        /// </summary>
        private string getMSOfficeVersion(string input)
        {
            foreach (string ver in OfficeConsts.officeVers)
            {
                if (input.Contains(ver)) return ver;
            }             
            return null;
        }

        /// <summary>
        /// The vendor test is case-sensitive and checks Microsoft first, so a name containing both
        /// words counts as Microsoft.
        /// </summary>
        private string getOfficeManufacturer(string input)
        {
            if (input.Contains("Microsoft")) return "Microsoft";
            else if (input.Contains("Kingsoft")) return "Kingsoft";
            return null;
        }

        /// <summary>
        /// MSofficeApps and ValidateSandbox reach the Office item properties below through names
        /// built from OfficeConsts. Renaming one breaks those lookups at run time without any
        /// compile error.
        /// </summary>
        public Validation MSOffice2003
        {
            get { return _msoffice2003; }
            set { _msoffice2003 = value; }
        }
        public Validation MSExcel2003
        {
            get { return _msexcel2003; }
            set { _msexcel2003 = value; }
        }
        public Validation MSPpt2003
        {
            get { return _msppt2003; }
            set { _msppt2003 = value; }
        }
        public Validation MSWord2003
        {
            get { return _msword2003; }
            set { _msword2003 = value; }
        }
        public Validation MSPub2003
        {
            get { return _mspub2003; }
            set { _mspub2003 = value; }
        }

        public Validation MSOffice2007
        {
            get { return _msoffice2007; }
            set { _msoffice2007 = value; }
        }
        public Validation MSExcel2007
        {
            get { return _msexcel2007; }
            set { _msexcel2007 = value; }
        }
        public Validation MSPpt2007
        {
            get { return _msppt2007; }
            set { _msppt2007 = value; }
        }
        public Validation MSWord2007
        {
            get { return _msword2007; }
            set { _msword2007 = value; }
        }
        public Validation MSPub2007
        {
            get { return _mspub2007; }
            set { _mspub2007 = value; }
        }

        public Validation MSOffice2010
        {
            get { return _msoffice2010; }
            set { _msoffice2010 = value; }
        }
        public Validation MSExcel2010
        {
            get { return _msexcel2010; }
            set { _msexcel2010 = value; }
        }
        public Validation MSPpt2010
        {
            get { return _msppt2010; }
            set { _msppt2010 = value; }
        }
        public Validation MSWord2010
        {
            get { return _msword2010; }
            set { _msword2010 = value; }
        }
        public Validation MSPub2010
        {
            get { return _mspub2010; }
            set { _mspub2010 = value; }
        }

        public Validation MSOffice2013
        {
            get { return _msoffice2013; }
            set { _msoffice2013 = value; }
        }
        public Validation MSExcel2013
        {
            get { return _msexcel2013; }
            set { _msexcel2013 = value; }
        }
        public Validation MSPpt2013
        {
            get { return _msppt2013; }
            set { _msppt2013 = value; }
        }
        public Validation MSWord2013
        {
            get { return _msword2013; }
            set { _msword2013 = value; }
        }
        public Validation MSPub2013
        {
            get { return _mspub2013; }
            set { _mspub2013 = value; }
        }

        public Validation MSOffice2016
        {
            get { return _msoffice2016; }
            set { _msoffice2016 = value; }
        }
        public Validation MSExcel2016
        {
            get { return _msexcel2016; }
            set { _msexcel2016 = value; }
        }
        public Validation MSPpt2016
        {
            get { return _msppt2016; }
            set { _msppt2016 = value; }
        }
        public Validation MSWord2016
        {
            get { return _msword2016; }
            set { _msword2016 = value; }
        }
        public Validation MSPub2016
        {
            get { return _mspub2016; }
            set { _mspub2016 = value; }
        }

        public Validation MSOffice2019
        {
            get { return _msoffice2019; }
            set { _msoffice2019 = value; }
        }
        public Validation MSExcel2019
        {
            get { return _msexcel2019; }
            set { _msexcel2019 = value; }
        }
        public Validation MSPpt2019
        {
            get { return _msppt2019; }
            set { _msppt2019 = value; }
        }
        public Validation MSWord2019
        {
            get { return _msword2019; }
            set { _msword2019 = value; }
        }
        public Validation MSPub2019
        {
            get { return _mspub2019; }
            set { _mspub2019 = value; }
        }

        public Validation MSOffice2021
        {
            get { return _msoffice2021; }
            set { _msoffice2021 = value; }
        }
        public Validation MSExcel2021
        {
            get { return _msexcel2021; }
            set { _msexcel2021 = value; }
        }
        public Validation MSPpt2021
        {
            get { return _msppt2021; }
            set { _msppt2021 = value; }
        }
        public Validation MSWord2021
        {
            get { return _msword2021; }
            set { _msword2021 = value; }
        }
        public Validation MSPub2021
        {
            get { return _mspub2021; }
            set { _mspub2021 = value; }
        }

        public Validation MSOffice2024
        {
            get { return _msoffice2024; }
            set { _msoffice2024 = value; }
        }
        public Validation MSExcel2024
        {
            get { return _msexcel2024; }
            set { _msexcel2024 = value; }
        }
        public Validation MSPpt2024
        {
            get { return _msppt2024; }
            set { _msppt2024 = value; }
        }
        public Validation MSWord2024
        {
            get { return _msword2024; }
            set { _msword2024 = value; }
        }
        public Validation MSPub2024
        {
            get { return _mspub2024; }
            set { _mspub2024 = value; }
        }

        public Validation MSOffice365
        {
            get { return _msoffice365; }
            set { _msoffice365 = value; }
        }
        public Validation MSExcel365
        {
            get { return _msexcel365; }
            set { _msexcel365 = value; }
        }
        public Validation MSPpt365
        {
            get { return _msppt365; }
            set { _msppt365 = value; }
        }
        public Validation MSWord365
        {
            get { return _msword365; }
            set { _msword365 = value; }
        }
        public Validation MSPub365
        {
            get { return _mspub365; }
            set { _mspub365 = value; }
        }


        /// <summary>
        /// A mismatched or unknown Office entry lands here, so its Value may come from any vendor's
        /// line before ValidateSandbox rebuilds it from the installed Microsoft versions.
        /// </summary>
        public Validation Office
        {
            get { return _office; }
            set { _office = value; }
        }

        public Validation WPSWps
        {
            get { return _wpswps; }
            set { _wpswps = value; }
        }

        public Validation WPSWpp
        {
            get { return _wpswpp; }
            set { _wpswpp = value; }
        }

        public Validation WPSEt
        {
            get { return _wpset; }
            set { _wpset = value; }
        }
        public Validation AdobeReader
        {
            get { return _adobereader; }
            set { _adobereader = value; }
        }
        public Validation AdobeFlash
        {
            get { return _adobeflash; }
            set { _adobeflash = value; }
        }
        public Validation BitLocker
        {
            get { return _bitlocker; }
            set { _bitlocker = value; }
        }

        public Validation Browser
        {
            get { return _browser; }
            set { _browser = value; }
        }

        public Validation DotNet
        {
            get { return _dotnet; }
            set { _dotnet = value; }
        }

        public Validation JRE
        {
            get { return _jre; }
            set { _jre = value; }
        }

        public Validation Proxy
        {
            get { return _proxy; }
            set { _proxy = value; }
        }

        public Validation Activation
        {
            get { return _activation; }
            set { _activation = value; }
        }

        public Validation BindSMB
        {
            get { return _bindsmb; }
            set { _bindsmb = value; }
        }

        /// <summary>
        /// True when any suite item from 2010 onward, or the 365 suite item, is valid; only suite
        /// items count, not per-app ones. CheckSandboxActivation uses this to decide whether to
        /// mark Office as activated when the VM reports Office as licensed.
        /// </summary>
        public bool hasVersionAbleToCheck {
            get
            {
                if (
                    MSOffice2010.Valid ||
                    MSOffice2013.Valid ||
                    MSOffice2016.Valid ||
                    MSOffice2019.Valid ||
                    MSOffice2021.Valid ||
                    MSOffice2024.Valid ||
                    MSOffice365.Valid
                    )
                {
                    return true;
                }
                return false;
               
            }            
        }
 
        /// <summary>
        /// Lowercases the name and takes the first dictionary entry whose key regex matches.
        /// Matching is unanchored unless the key anchors itself, so "centos.+7\.8.*" matches inside
        /// "centos linux 7.8". A null osName throws on ToLower.
        /// </summary>
        public static string getMatchedISOMD5(string osName)
        {
            KeyValuePair<string, string> matchedPair = LinuxOSTypeRegexToISOMD5
                .FirstOrDefault(obj => 
                    Regex.IsMatch(osName.ToLower(), obj.Key));
      
            // FirstOrDefault returns a pair with null key and value when nothing matches;
            // comparing against default(KeyValuePair) detects that case and returns an empty
            // string.
            if (matchedPair.Equals(default(KeyValuePair<string, string>)))
            {
                return string.Empty;
            }
            else
            {
                return matchedPair.Value;
            }
        }

        /// <summary>
        /// Builds a fresh OS item whose validator needs both an OK status and a name matching one
        /// of the regex keys. For example, the single line "os-CentOS Linux 7.8:OK" gives Value
        /// "CentOS Linux 7.8", whose lowercase form matches the centos key, so the item is valid.
        /// If vmInfo is not exactly one line with one colon, validate leaves CheckedResult null and
        /// Valid ends false.
        /// </summary>
        public static OSTypeValidation getValidatedLinuxOSType(List<string> vmInfo)
        {
            OSTypeValidation OSType = new OSTypeValidation(Strings.Report_SW_Linux, 
                                                     Category.OS, Severity.SERIOUS);
            // Msg is cleared so that Message reports only the status; ValidateLinuxSandbox adds
            // the unsupported-version text when the check fails.
            OSType.Msg = null;
            OSType.isActivation = true;
            OSType.validator = (name, status) =>
                    Validation.isOKValidator(name, status) && LinuxOSTypeRegexToISOMD5.Keys
                                                        .Any(OSTypeRegex =>
                                                            Regex.IsMatch(name.ToLower(), OSTypeRegex));
                   
            OSType.validate(vmInfo);
            // Valid is set explicitly from CheckedResult, with null counting as false, so the
            // result doesn't depend on when Valid is first read.
            OSType.Valid = OSType.CheckedResult.GetValueOrDefault();
            return OSType;
        }

        /// <summary>
        /// Strips the "osbit-" prefix and accepts any value containing "64". "osbit-64" gives Value
        /// "64" and CheckedResult true, while "osbit-32" gives false. Valid is not set here, so it
        /// is derived from CheckedResult on first read.
        /// </summary>
        public static Validation getValidatedLinuxOSBit(string OSBitLength)
        {
            Validation OSBit = new Validation("OS bit length", Category.OS, Severity.SERIOUS);
            OSBit.Msg = null;
            OSBit.Value = OSBitLength.Replace("osbit-", "");
            OSBit.CheckedResult = false;
            if (OSBit.Value.Contains("64"))
            {
                OSBit.CheckedResult = true;
            }
            return OSBit;
        }


        /// <summary>
        /// Reads the last BitLocker status line, strips the prefix and uppercases the first letter,
        /// so "bitlocker-enabled" becomes "Enabled". Enabled, and an empty list (Unknown), mark the
        /// item invalid and set the BitLocker error text; Disabled marks it valid. The method
        /// returns true only for Disabled or Unsupported. Any other status returns false without
        /// touching Valid or Msg.
        /// </summary>
        public bool PrecheckSandbox(VM oVM)
        {
            List<string> status = oVM.BitLockerInfo;

            var bitlockerStatus = "Unknown";
            if (status.Count > 0)
            {
                bitlockerStatus = status.Last().Replace("bitlocker-", "");
                // Each line needs text after the prefix: a line that is only "bitlocker-" leaves
                // an empty string, and reading its first character then throws.
                bitlockerStatus = bitlockerStatus[0].ToString().ToUpper() + bitlockerStatus.Substring(1);
            }
            Validation bitlocker = BitLocker;
            bitlocker.Value = bitlockerStatus;

            // This method only ever raises IsSupportBitLocker and never lowers it, so the flag
            // stays true from an earlier call even if a later call reports Unsupported.
            if (bitlockerStatus != "Unsupported")
                IsSupportBitLocker = true;

            if (bitlockerStatus == "Enabled")
            {
                bitlocker.Valid = false;
                bitlocker.Msg = Strings.Error_Precheck_BitLocker_Enabled;
                ValidationErrMessage = Strings.UC_ProcessingResult_BitLockerFailed;
            }
            if (bitlockerStatus == "Unknown")
            {
                bitlocker.Valid = false;
                bitlocker.Msg = Strings.Error_Precheck_BitLocker_Unknown;
                ValidationErrMessage = Strings.UC_ProcessingResult_BitLockerFailed;
            }
            if (bitlockerStatus == "Disabled")
            {
                bitlocker.Valid = true;
                bitlocker.Msg = null;
            }

            if (bitlockerStatus == "Disabled" || bitlockerStatus == "Unsupported")
                return true;
            return false;
        }

        /// <summary>
        /// Runs the Linux checks in order: OS name and status, OS bit length, system settings, then
        /// packages. Each failing area adds its report label to a list, and the bit-length error
        /// plus a formatted list of failed labels become ValidationErrMessage. The result is true
        /// only if the OS, bit length, settings summary and both package summaries are all valid. A
        /// setting or package line that a validation expects but can't find makes validate throw,
        /// so the method can end in an exception rather than returning false.
        /// </summary>
        public bool ValidateLinuxSandbox(VM oVM)
        {

            List<string> errors = new List<string>();
            StringBuilder sb = new StringBuilder();

            // Set first because every Validation shares this static code page, and Software and OS
            // values are re-encoded with it when read.
            Validation.s_char_page = oVM.vmCP;
            //validate OS type
            //<os-ubuntu(:)OK:
            OSType = getValidatedLinuxOSType(oVM.OSInfo);
            // OSType is replaced by a new object on each call, so Msg and state on the previous
            // item don't carry over.
            if (!OSType.Valid)
            {
                OSType.Msg = Strings.UC_ProcessingSBX_Unsupported_Linux_Version;
                errors.Add(Strings.Report_SW_Linux);
            }
            //validate OSBit 
            //<osbit-64) OK: 
            if (!string.IsNullOrEmpty(oVM.OSBitLength))
            {
                // When the VM reports no bit length, OSBit keeps its existing item. On a fresh
                // instance that item has no CheckedResult, so it reads as invalid and the
                // bit-length error is appended.
                OSBit = getValidatedLinuxOSBit(oVM.OSBitLength);
            }
            if (!OSBit.Valid)
            {
                sb.Append(Strings.UC_ProcessingSBX_Incompatible_OS_Bit_Error);
            }
            //validate System Settings
            optionalSystemSettingsValidations = new List<Validation> { KDUMP, NTP, GRUBTIMEOUT, OSAUTOUPDATE };
            // SELinux passes when its lowercased status contains disabled, permissive or off.
            // "Enforcing", for example, fails, and because SELINUX is SERIOUS that failure counts
            // against the settings summary.
            SELINUX.validator = (value, status) => status.ToLower().Contains("disabled") || 
                                                   status.ToLower().Contains("permissive") ||
                                                   status.ToLower().Contains("off");
            // With a null validator, SystemSettingValidation.validate does nothing for SSHD, so
            // SSHD keeps whatever CheckedResult and Valid it already had when the summary reads
            // them.
            SSHD.validator = null; //no validate SSHD state, fix at post sysprep
            // Registration is required only when the OS name contains "red hat", and it passes
            // when its status contains "yes".
            if (OSType.Value.ToLower().Contains("red hat"))
            {
                REGISTER.validator = (value, status) => status.ToLower().Contains("yes");
                requiredSystemSettingsValidations = new List<Validation> { SELINUX, SSHD,REGISTER };
            }
            else
            {
                requiredSystemSettingsValidations = new List<Validation> { SELINUX, SSHD };
            }
            

            // Each setting looks up its own line in LinuxSystemSettingInfo. For a setting with a
            // validator, a missing line throws; for WARNING settings any status counts as passed.
            foreach (Validation item in optionalSystemSettingsValidations.Concat(requiredSystemSettingsValidations))
            {
                item.validate(oVM.LinuxSystemSettingInfo);
            }

            //validate packages
            requiredPackagesValidations = new List<Validation>();
            // Each line has the form package-name:status:version, split on ':'. A line with fewer
            // than three parts throws IndexOutOfRangeException here, before
            // PackageValidation.validate can report it.
            foreach (string i in oVM.LinuxPackageInfo)
            {
                string[] packageArr = i.Replace("package-", "").Split(':');
                string packageName = packageArr[0];
                string packageStatus = packageArr[1];
                string packageUpdateVersion = packageArr[2];
                // %3A is decoded before %25 so an encoded percent sign is not decoded twice.
                // "a%253Ab" contains no %3A, so the first step leaves it alone, and %25 then
                // becomes %, giving "a%3Ab". Reversing the order would wrongly give "a:b".
                packageName = packageName.Replace("%3A", ":").Replace("%25", "%");
                packageUpdateVersion = packageUpdateVersion.Replace("%3A", ":").Replace("%25", "%");
                // This constructor stores the status in Value and the version in Msg, but validate
                // below overwrites both from the matching line.
                var pv = new PackageValidation(packageName, Category.Package, 
                                                   Severity.SERIOUS, packageStatus, packageUpdateVersion);
                requiredPackagesValidations.Add(pv);
            }

            // Each package finds its own line again by decoded name. If two lines decode to the
            // same name, every item with that name reads the first line.
            foreach (Validation validation in requiredPackagesValidations)
            {
                validation.validate(oVM.LinuxPackageInfo);
            }

            // At this point the required list always holds two or three items, so the summary
            // always gets a CheckedResult, which is true only if every required setting is valid.
            if(requiredSystemSettingsValidations.Count > 0)
            {
                LinuxSystemSettings.CheckedResult = requiredSystemSettingsValidations
                                                           .All(validation => validation.Valid);
                LinuxSystemSettings.Valid = (bool)LinuxSystemSettings.CheckedResult;
            }

            if (LinuxSystemSettings.Valid)
            {
                LinuxSystemSettings.Value = Strings.UC_ProcessingSBX_Done;
            }
            else if(LinuxSystemSettings.CheckedResult != null)
            {
                var invalidatedItems = requiredSystemSettingsValidations.Where(validation => !validation.Valid).Select(validation => validation.Label).ToList();
                LinuxSystemSettings.Value = Strings.UC_ProcessingSBX_Unconfigured_System_Settings_Instruction;
                // The instruction text is set for any failed required setting, but the summary
                // label joins the error list only when a failed setting is SERIOUS.
                if (requiredSystemSettingsValidations.Where(validation => !validation.Valid)
                    .Any(validation => (validation.Severity & Severity.SERIOUS) != 0))
                {
                    errors.Add(Strings.Report_Item_Linux_System_Settings);
                }
            }
            //package validation
            List<Validation> packageDebugInfoVaildation = requiredPackagesValidations.Where(validation =>
            {
                return validation.Label.Contains("debuginfo") || validation.Label.Contains("dbgsym");
            }).ToList();
            // Items are split by label: names containing "debuginfo" or "dbgsym" form the debug
            // group, and the rest form the regular group. Validation doesn't override Equals, so
            // Except compares by reference and each item lands in exactly one group.
            List<Validation> packageRegularValidation = requiredPackagesValidations.Except(packageDebugInfoVaildation).ToList();

            List<Validation> packageDebugInfoNotInstalled = packageDebugInfoVaildation.Where(validation => !validation.Valid).ToList();
            List<Validation> packageRegularNotInstalled = packageRegularValidation.Where(validation => !validation.Valid).ToList();

            // A group is valid only if it has at least one package and no invalid ones, so an
            // empty group is marked invalid. For example, three regular packages that are all OK
            // and no debug packages make LinuxRegularPackages valid and LinuxDebugInfoPackages
            // invalid. With no package lines at all, both summaries are left as they were.
            if (requiredPackagesValidations.Count > 0)
            {

                //update
                if (packageRegularNotInstalled.Count<=0 && packageRegularValidation.Count > 0)
                {
                    LinuxRegularPackages.CheckedResult = true;
                    LinuxRegularPackages.Valid = true;
                }
                else
                {
                    LinuxRegularPackages.CheckedResult = false;
                    LinuxRegularPackages.Valid = false;
                }

                //debuginfo
                if (packageDebugInfoNotInstalled.Count <= 0 && packageDebugInfoVaildation.Count > 0)
                {
                    LinuxDebugInfoPackages.CheckedResult = true;
                    LinuxDebugInfoPackages.Valid = true;
                }
                else
                {
                    LinuxDebugInfoPackages.CheckedResult = false;
                    LinuxDebugInfoPackages.Valid = false;
                }
            }
            //update normal packages
            if (LinuxRegularPackages.Valid)
            {
                LinuxRegularPackages.Value = Strings.UC_ProcessingSBX_Done;
            }
            else if (LinuxRegularPackages.CheckedResult != null)
            {
                // A summary that has a CheckedResult but is not valid gets the missing-package
                // instruction and adds its label to the error list; one whose CheckedResult is
                // still null adds nothing.
                LinuxRegularPackages.Value = Strings.UC_ProcessingSBX_Missing_Regular_Package_Instruction;
                errors.Add(Strings.Report_Item_Linux_Regular_Packages);
            }

            //update debugInfo packages
            if (LinuxDebugInfoPackages.Valid)
            {
                LinuxDebugInfoPackages.Value = Strings.UC_ProcessingSBX_Done;
            }
            else if(LinuxDebugInfoPackages.CheckedResult != null)
            {
                LinuxDebugInfoPackages.Value = Strings.UC_ProcessingSBX_Missing_DebugInfo_Package_Instruction;
                errors.Add(Strings.Report_Item_Linux_DebugInfo_Packages);
            }

            // The bit-length text comes first, then the formatted list of failed labels joined
            // with ", ".
            ValidationErrMessage = sb.ToString();
            if (errors.Count > 0)
            {
                ValidationErrMessage += string.Format(Strings.UC_ProcessingResult_Invalidated_Items_Error, string.Join(", ", errors));
            }
            // Only these five items decide the result; the optional settings and the individual
            // packages count only through the summaries.
            return new List<Validation>()
            { 
                OSType, 
                OSBit, 
                LinuxSystemSettings, 
                LinuxRegularPackages, 
                LinuxDebugInfoPackages 
            }.All(v => v.Valid);
        }

        /// <summary>
        /// Runs the Windows checks: OS name and status, bit length, activation, Samba binding,
        /// Office entries, other software and Flash. Each parsed line updates the matching item in
        /// place. SERIOUS failures set the return value to false and append report text to a
        /// builder that becomes ValidationErrMessage. WARNING-level software failures mark their
        /// item invalid without failing the whole check.
        /// </summary>
        public virtual bool ValidateSandbox(VM oVM)
        {
            bool valid = true;
            StringBuilder sb = new StringBuilder();
            // Cleared first, so an exception partway through leaves it empty rather than holding
            // text from an earlier call.
            ValidationErrMessage = string.Empty;

            Validation.s_char_page = oVM.vmCP;

            //validate OS type
            string[] validationPairs;
            // Only a single OS line with exactly one colon is parsed; "os-Windows 10 Pro:OK", for
            // example, gives Value "Windows 10 Pro" and CheckedResult true. Any other shape leaves
            // OSType as it was, and valid then reflects its earlier state.
            if (oVM.OSInfo.Count == 1 && oVM.OSInfo[0].Split(':').Count() == 2) 
            {
                validationPairs = oVM.OSInfo[0].Replace("os-", "").Split(':');
                OSType.Value = validationPairs[0];
                OSType.CheckedResult = validationPairs[1].Contains("OK");
                OSType.isActivation = false;
            }
            // This replaces the initial true, so the OS result becomes the base that later
            // failures can only lower.
            valid = OSType.Valid;
            if (!OSType.Valid)
            {
                sb.Append(string.Format(Strings.Report_Item_Invalidate,OSType.Label, (OSType.Value), OSType.Msg));
            }
            //validate OSBit 
            if (!string.IsNullOrEmpty(oVM.OSBitLength))
            {
                // The bit length is recorded as passed whatever its value; unlike the Linux path,
                // this check does not reject a 32-bit value.
                OSBit.Value = oVM.OSBitLength.Replace("osbit-", "");
                OSBit.CheckedResult = true;
            }
            //validate Windows Activation
            if (oVM.IsLicensed != null)
            {
                // A null IsLicensed leaves the activation item untouched; otherwise CheckedResult
                // follows it, and Valid is derived on first read.
                Activation.CheckedResult = (bool)oVM.IsLicensed;
                Activation.Value = ((bool)oVM.IsLicensed) ? "Activated" : "Not activated";
            }

            //validate BindSMB
            //<bindSMB:true
            BindSMB.CheckedResult = oVM.isBindSamba;
            // Valid is set explicitly because the item may already have been read, and Valid keeps
            // the first value it derived.
            BindSMB.Valid = (bool)BindSMB.CheckedResult;
            BindSMB.Value = oVM.isBindSamba ? "Enabled" : "Disabled";
            if (!BindSMB.Valid)
            {
                BindSMB.Msg = Strings.Error_Validataion_NoBindSMB;
                sb.Append(BindSMB.Msg);
                valid = false;
            }
            //validate office
            var officeAppList = oVM.OfficeApplicationInfo;
            // Each Office line looks like officeApp-<display name>:<status>, and the item is
            // chosen by vendor. A Microsoft line with a recognised version uses that version's
            // suite item, or the app item when an app word is also found. A Kingsoft line uses the
            // WPS item named by the app, and any other vendor uses Office. A Microsoft or Kingsoft
            // line whose version or app isn't recognised writes into a throwaway Validation, so it
            // can affect only the flags switch below.
            foreach (var info in officeAppList)
            {
                Validation validationItem = new Validation();
                string[] item = info.Replace("officeApp-", "").Split(':');
                string appPrefix = getOfficeAppName(item[0]);
                string version = getMSOfficeVersion(item[0]);
                string manufacturer = getOfficeManufacturer(item[0]);       
                if (item.Count() == 2)
                {
                    if (manufacturer == "Microsoft")
                    {
                        if (!string.IsNullOrEmpty(version))
                        {
                            // For example, a Microsoft line containing "2016" but no app word
                            // resolves to the MSOffice2016 suite item, while one containing both
                            // "Word" and "2016" resolves to the MSWord2016 item.
                            validationItem = (Validation)this.GetType().GetProperty(OfficeConsts.MSOffice + version).GetValue(this, null);    //default 
                            if (!string.IsNullOrEmpty(appPrefix))
                            {
                                validationItem = (Validation)this.GetType().GetProperty(appPrefix + version).GetValue(this, null);
                            }
                        }
                    }
                    else if (manufacturer == "Kingsoft")
                    {
                        // versions for WPS Office applications are not validated
                        if (!string.IsNullOrEmpty(appPrefix))
                        {
                            validationItem = (Validation)this.GetType().GetProperty(appPrefix).GetValue(this, null);
                        }
                    }
                    else
                    {
                        validationItem = Office;
                    }
                    // Each matched item is reset before its status is applied (CheckedResult true,
                    // not skipped, no message), so a line reported again overwrites the earlier
                    // result.
                    validationItem.Value = item[0];
                    validationItem.isSkipped = false;
                    validationItem.CheckedResult = true;
                    validationItem.Msg = null;
                    // A status of exactly "Skip" keeps the item valid but flags it as skipped,
                    // while any status containing "Fail" marks it not found and invalid.
                    if (item[1] == "Skip")
                    {
                        validationItem.isSkipped = true;
                    }
                    if (item[1].Contains("Fail"))
                    {
                        validationItem.Msg = Strings.Report_Item_Not_Found;
                        validationItem.CheckedResult = false;
                    }
                    validationItem.Valid = (bool)validationItem.CheckedResult;
                    // The flags follow only items whose display text reads exactly "Office",
                    // "Microsoft" or "Kingsoft". For example, the line "Office:Fail" has no
                    // recognised vendor, so it lands on the Office item and sets IsOfficeSuccess
                    // false. The switch reads the text through the Value getter.
                    switch(validationItem.Value) {
                        case "Office":
                            IsOfficeSuccess = validationItem.Valid;
                        break;
                        case "Microsoft":
                            IsMSOfficeSuccess = validationItem.Valid;
                        break;
                        case "Kingsoft":
                            IsWPSOfficeSuccess = validationItem.Valid;
                        break;

                    }
                    // Clearing isActivation makes Message report " Installed" rather than " OK"
                    // for a valid item that has no Msg.
                    validationItem.isActivation = false;
                }
            }
            // Only IsOfficeSuccess can fail the whole check; a failed Microsoft or Kingsoft flag
            // on its own does not.
            if (!IsOfficeSuccess)
            {
                valid = false;
                sb.Append(Strings.Error_Validation_Office_Not_Install_Prefix);
            }
            if (IsMSOfficeSuccess)
            {
                Office.Value = "Office " + string.Join(", ", OfficeConsts.getOneAppInstalledVers(this));
            }
            //validate software
            foreach (var info in oVM.SoftwareInfo)
            {
                string[] item = info.Replace("software-", "").Split(':');
                // The default browser is read again for each line, and a browser line maps to the
                // Browser item only when it matches the default.
                string browser = oVM.defaultBrowser.Replace("dftBrowser-", "");
                if (item.Count() == 2)
                {
                    Validation validationItem = new Validation();
                    // Lines are matched by substring in this order, and the first matching branch
                    // wins. A line that matches none writes into a throwaway Validation and never
                    // reaches the report.
                    if (item[0].Contains("Reader"))
                    {
                        validationItem = AdobeReader;
                    }
                    else if (item[0].Contains("Flash"))
                    {
                        validationItem = AdobeFlash;
                    }
                    else if (item[0].Contains("Explorer") && browser == "IE")
                    {
                        validationItem = Browser;
                    }
                    else if (item[0].Contains("Edge") && browser == "Edge")
                    {
                        validationItem = Browser;
                    }
                    else if (item[0].Contains("Proxy"))
                    {
                        validationItem = Proxy;
                    }
                    else if (item[0].Contains(".Net"))
                    {
                        // The display name is rewritten so that ".Net Framework" shows as ".NET
                        // Framework"; every "Net" in the name is replaced.
                        item[0] = item[0].Replace("Net", "NET");
                        validationItem = DotNet;
                    }
                    else if (item[0].Contains("JRE") || item[0].Contains("Java Runtime Environment"))
                    {
                        validationItem = JRE;
                    }
                    validationItem.Value = item[0]; //Display Name

                    // Known English status phrases are replaced with localised texts; any other
                    // status text is kept in Msg as it is.
                    validationItem.Msg = item[1].Replace("will be installed in product.", Strings.Error_Validataion_InstallInProduct).Replace("No supported version of any office suite is installed.", Strings.Error_Validataion_NoOffice).
                        Replace("Adobe Reader 7.0 or above is needed.", Strings.Error_Validataion_NoAdobe).
                        Replace("Adobe Flash Player Active X 9.0 or above is needed.", Strings.Error_Validataion_NoFlash).
                        Replace("Internet Explorer 6.0 or above is needed.", Strings.Error_Validataion_NoIE).
                        Replace(".Net Framework 3.5 or above is needed.", Strings.Error_Validataion_NoDotNET).
                        Replace("Java Runtime Environment is needed.", Strings.Error_Validataion_NoJRE).
                        Replace("Microsoft Windows needed.", Strings.Error_Validataion_NoWindows);
                    if (item[1].Contains("OK"))
                    {
                        // This depends on line order: the Proxy line must come before the Explorer
                        // line for its result to be seen here. A proxy failure turns a passing
                        // browser into a WARNING failure with the proxy message, and that severity
                        // stays on the Browser item.
                        if (item[0].Contains("Explorer") && Proxy.CheckedResult == false)
                        {
                            validationItem.Severity = Severity.WARNING;
                            validationItem.Msg = Strings.Error_Validataion_HasProxy;
                            validationItem.CheckedResult = false;
                            sb.Append(string.Format(Strings.Report_Item_Invalidate, validationItem.Label, validationItem.Value, validationItem.Msg));
                        }
                        else
                        {
                            validationItem.CheckedResult = true;
                            
                        }
                    }
                    else
                    {
                        if (validationItem.Value.Contains("_Check"))
                        {
                            //If regex check failed, display "Not Found"
                            validationItem.Value = Strings.Report_Item_Not_Found;
                        }
                        validationItem.CheckedResult = false;
                        // Only SERIOUS items fail the whole check and add report text; WARNING
                        // items such as Adobe Reader, JRE and Proxy are marked invalid without a
                        // message.
                        if (validationItem.Severity == Severity.SERIOUS)
                        {
                            sb.Append(string.Format(Strings.Report_Item_Invalidate, validationItem.Label, validationItem.Value.ToLower(), validationItem.Msg));
                            valid = false;
                        }
                    }
                    validationItem.Valid = (bool)validationItem.CheckedResult;
                    // IndexOf returns 0 only when the first character is a space, so "Installed"
                    // becomes " Installed" while " OK" stays as it is.
                    if (validationItem.Msg.IndexOf(" ") != 0)
                    {
                        validationItem.Msg = " " + validationItem.Msg;
                    }
                }
            }
            // isFlashInstall is a string. "true" marks Flash as checked and SERIOUS, "false" fails
            // the whole check with a must-install message, and "null" or any other value leaves
            // Flash as the software loop set it.
            switch (oVM.isFlashInstall)
            {
                case "true":
                    AdobeFlash.CheckedResult = true;
                    AdobeFlash.Severity = Severity.SERIOUS;
                    break;
                case "false":
                    sb.Append(string.Format(Strings.Error_Validation_Is_Not_Install, "Adobe Flash"));
                    AdobeFlash.Msg = Strings.Error_Validation_Must_Install;
                    AdobeFlash.Severity = Severity.SERIOUS;
                    valid = false;
                    break;
                case "null":
                    break;
            }

            ValidationErrMessage = sb.ToString();

            return valid;
        }

        /// <summary>
        /// Applies licence results after validation. The OS licence state goes straight onto
        /// OSType. If Office is unlicensed, each valid Microsoft app is checked against
        /// oVM.isLicensed for its version; if Office is licensed, the valid apps are marked
        /// activated. Returns true only when both the OS and Office are licensed.
        /// </summary>
        public virtual bool CheckSandboxActivation(VM oVM)
        {
            // Needs at least one OS line; the text before the first comma, minus the "os-" prefix,
            // becomes the OS name.
            string[] info = oVM.OSInfo[0].Replace("os-", "").Split(',');
            OSType.Value = info[0];
            if (!oVM.OSLicensed)
            {
                OSType.Msg = Strings.Report_Product_Not_Activated;
                OSType.CheckedResult = false;
                OSType.isActivation = false;
                OSType.Valid = false;
            }
            else
            {
                // In the licensed case Valid keeps any value already derived; only CheckedResult,
                // isActivation and Msg change.
                OSType.CheckedResult = true;
                OSType.isActivation = true;
                OSType.Msg = null;
            }

            if (!oVM.OfficeLicensed)
            {
                Office.Msg = Strings.Report_Product_Not_Activated;
                foreach ( KeyValuePair<string,Validation> pair in MSofficeApps)
                {
                    var name = pair.Key;
                    // The key ends with its version, e.g. "MSWord2016" gives "2016" and "MSWord365"
                    // gives "365". The 2003 and 2007 suites are excluded from the per-version licence check.
                    var appVersion = OfficeConsts.officeVers.First(v => name.EndsWith(v));
                    var item = pair.Value;
                    if (item.Valid && appVersion != "2003" && appVersion != "2007")
                    {
                        // A passing per-version licence clears Msg so that Message reads " OK". A
                        // failing one raises the item to SERIOUS with the not-activated message,
                        // while its Valid stays unchanged.
                        if (oVM.isLicensed(appVersion))
                        {
                            item.Msg = null; 
                            item.isActivation = true;
                        } 
                        else 
                        {    
                            item.Severity = Severity.SERIOUS;
                            item.Msg = Strings.Report_Product_Not_Activated;
                        }
                    }                    
                }
                // The Office item itself ends up not activated and failed, whatever the per-app
                // results were.
                Office.isActivation = false;
                Office.CheckedResult = false;

            }
            else 
            {
                if (hasVersionAbleToCheck) //If Office 2010 or above Installed, do not check driectly
                {                           //not all activation are successfully retireved
                    // Every valid app item is marked activated, and the Office item becomes valid
                    // if at least one is. When no 2010-or-later suite is valid, licensed Office
                    // leaves every item unchanged.
                    foreach (KeyValuePair<string, Validation> pair in MSofficeApps)
                    {
                        Validation item = pair.Value;
                        if (item.Valid)
                        {
                            item.Msg = null;
                            item.isActivation = true;
                            Office.Valid = true;
                        }
                    }
                    Office.isActivation = true;
                    Office.CheckedResult = true; //"true" means no error has occured
                    Office.Msg = null;
                }
            }

            return ((bool)oVM.OSLicensed && (bool)oVM.OfficeLicensed);

        }

        /// <summary>
        /// Downgrades an unlicensed OS or Office item to WARNING, with a fixed message and a failed
        /// CheckedResult, and leaves licensed ones alone. It returns true in every case.
        /// </summary>
        public virtual bool SkipSandboxActionCheck(VM oVM)
        {
            if (!oVM.OSLicensed)
            {
                OSType.Msg = "[L10n] skip checking license";
                OSType.CheckedResult = false;
                OSType.Severity = Severity.WARNING;
            }
            if (!oVM.OfficeLicensed)
            {
                Office.Msg = "[L10n] skip checking license";
                Office.CheckedResult = false;
                Office.Severity = Severity.WARNING;
            }
            
            return true;
        }
        /// <summary>
        /// Sets CheckedResult to true on both the OS and Office items and returns true. Valid is
        /// not touched, so it keeps any value already derived.
        /// </summary>
        public virtual bool ResetAntiEvation(VM oVM)
        {
            OSType.CheckedResult = true;
            Office.CheckedResult = true;
            return true;
        }

        /// <summary>
        /// One report item. Label and category identify it, CheckedResult holds the raw outcome
        /// (null until checked), Valid holds the pass state derived from it, and Value, Msg and
        /// ErrMsg hold the text shown. Subclasses override validate to fill these fields from
        /// status lines.
        /// </summary>
        public class Validation
        {
            /// <summary>
            /// Shared by every Validation. The validate passes set it from the VM before parsing,
            /// and the Value getter uses it on read.
            /// </summary>
            public static string s_char_page = string.Empty;

            /// <summary>
            /// whether this validation correspoding to activation check or not. used to decide whether create second checkpoint or not
            /// </summary>
            public bool isActivation { get; set; } = true;
            /// <summary>
            /// Parses the code page number after removing "cp", so "cp1252" gives 1252. Any parse
            /// or lookup failure, including an empty setting, falls back to Encoding.Default.
            /// </summary>
            public Encoding vmcp
            {
                get
                {
                    try
                    {
                        int char_code = int.Parse(s_char_page.Replace("cp", ""));
                        return Encoding.GetEncoding(char_code);
                    }
                    catch
                    {
                        return Encoding.Default;
                    }
                }
            }

            public bool HasNoValue
            {
                get
                {
                    return string.IsNullOrEmpty(_value);
                }
            }
            public string Value
            {
                get
                {
                    // An empty stored value reads back as the bracketed not-checked text, so Value
                    // never returns an empty string; HasNoValue tests the stored field instead.
                    if (string.IsNullOrEmpty(_value))
                    {
                        return "(" + Strings.Error_Validataion_NotChecked + ")";
                    }
                    // Only Software or OS items are re-encoded. An Office item (4 | 128 = 132) has
                    // the Software bit and is converted, while a Hardware item (1) is returned as
                    // stored. Text is also returned as stored when no code page is set or when it
                    // equals the not-found text.
                    if ((category & Category.Software) == 0 && (category & Category.OS) == 0)
                    {
                        return _value;
                    }
                    else if (string.IsNullOrEmpty(s_char_page))
                    {
                        return _value;
                    }
                    else if (_value.Equals(Strings.Report_Item_Not_Found))
                    {
                        return _value;
                    }
                    else
                    {
                        // Encodes the string with the VM code page and converts those bytes to
                        // UTF-8 before decoding them. Any exception returns the stored text
                        // unchanged.
                        try
                        {
                            byte[] b = vmcp.GetBytes(_value);
                            var temp = Encoding.Convert(vmcp, Encoding.UTF8, b);
                            return Encoding.UTF8.GetString(temp);
                        }
                        catch (Exception)
                        {
                            return _value;
                        }
                    }
                }
                set
                {
                    _value = value;
                }
            }
            public bool? CheckedResult { get; set; }

            private bool? valid;
            public bool Valid {
                get {
                    // On first read, Valid copies CheckedResult (null becomes false) and then
                    // keeps that value. Later changes to CheckedResult don't affect Valid unless
                    // Valid is set again. For example, reading Valid while CheckedResult is null
                    // fixes it at false, and setting CheckedResult to true afterwards still reads
                    // false. This is why the check methods often set Valid explicitly.
                    if (valid == null)
                    {
                        if(CheckedResult != null)
                            valid = CheckedResult;
                        else
                            valid = false;
                    }
                    return (bool)valid;
                }
                set {
                    valid = value;
                }
            }

            public bool isSkipped { get; set; }
            public string Label { get; set; }
            public Category category { get; set; }
            public string ErrMsg { get; set; }
            private Severity severity;
            public Severity Severity
            {
                get
                {
                    return severity;
                }
                set
                {
                    severity = value;
                }
            }
            public string Msg { get; set; }
            public string _value = string.Empty;

      
            public Validation()
            {
            }
            public Validation(string label, Category category)
            {
                Label = label;
                this.category = category;
            }
            public Validation(string label, Category category, Severity severity)
            {
                Label = label;
                this.category = category;
                this.Severity = severity;
            }
            /// <summary>
            /// This overload takes value before msg, while the four-argument overload's last string
            /// is ErrMsg.
            /// </summary>
            public Validation(string label, Category category, Severity severity, string value, string msg)
            {

                Label = label;
                this.category = category;
                this.Severity = severity;
                Value = value;
                Msg = msg;
            }
            public Validation(string label, Category category, Severity severity, string errmsg)
            {
                Label = label;
                this.category = category;
                this.Severity = severity;
                ErrMsg = errmsg;
            }
            /// <summary>
            /// Builds the report text from the item's state. A null CheckedResult gives "". A valid
            /// item gives " Skipped", then " OK" for activation items, then its Msg (prefixed with
            /// " Error: " when SERIOUS), and otherwise " Installed". An invalid item gives "
            /// Error:" plus ErrMsg first, then Msg in the same way, and otherwise the require-fix
            /// text. So an invalid hardware item always shows its ErrMsg, even when it has a Msg.
            /// </summary>
            public string Message
            {
                get
                {
                    if(CheckedResult == null)
                    {
                        return "";
                    }
                    if (Valid)
                    {
                        if (isSkipped)
                        {
                            return " Skipped";
                        }
                        else if (isActivation)
                        {
                            return " OK";
                        }
                        else if (!string.IsNullOrEmpty(Msg))
                        {
                            if (this.Severity != Severity.SERIOUS)
                                return Msg;
                            else
                                return " Error: " + Msg;
                        }
                        else
                        {
                            return " Installed";
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(ErrMsg))
                        {
                            return " Error:" + ErrMsg;
                        }
                        else if (!string.IsNullOrEmpty(Msg))
                        {
                            if (this.Severity != Severity.SERIOUS)
                                return Msg;
                            else
                                return " Error: " + Msg;
                        }
                        return " " + Strings.Report_Item_Require_Fix;
                    }
                }
            }
            /// <summary>
            /// Returns the first line that contains the label as a case-insensitive substring, or
            /// "" when none does; a short label can therefore match the line of a longer setting
            /// name.
            /// </summary>
            protected string getStatus(List<string> info, string label)
            {
                foreach (string i in info)
                {
                    if (i.ToLower().Contains(label.ToLower()))
                    {
                        return i;
                    }
                }
                return "";
            }

            /// <summary>
            /// Compares the name before the first colon, after decoding %3A and %25, for an exact
            /// but case-insensitive match, and returns the whole raw line or "".
            /// </summary>
            protected string getPackageStatus(List<string> info, string label)
            {
                foreach (string i in info)
                {
                    //<package-xxxxx.x86_64:Newest:>
                    string[] tmpStrArr = i.Replace("package-", "").Split(':');
                    string packageName = tmpStrArr[0];
                    packageName = packageName.Replace("%3A", ":").Replace("%25", "%");
                    if (packageName.ToLower() == (label.ToLower()))
                    {
                        return i;
                    }
                }
                return "";
            }

            /// <summary>
            /// Passes any status whose lowercase form contains "ok", such as "OK" or "Ok"; the
            /// value argument is ignored.
            /// </summary>
            public static bool isOKValidator(string value,string status)
            {
                return status.ToLower().Contains("ok");
            }

            /// <summary>
            /// The base property defaults to null and the base validate does nothing.
            /// OSTypeValidation and SystemSettingValidation override it with a backing field that
            /// starts as isOKValidator.
            /// </summary>
            public virtual Func<string, string, bool> validator { get; set; }

            public virtual void validate(List<string> info)
            {
            }
        }
        /// <summary>
        /// OS item whose validate reads a single "os-&lt;name&gt;:&lt;status&gt;" line and passes
        /// the name and status to the validator.
        /// </summary>
        public class OSTypeValidation : Validation
        {
            public override Func<string, string, bool> validator
            {
                get
                {
                    return _validator;
                }
                set
                {
                    _validator = value;
                }
            }
            Func<string, string, bool> _validator = Validation.isOKValidator;

            public OSTypeValidation() : base() { }
            public OSTypeValidation(string label, Category category) : base(label, category) { }
            public OSTypeValidation(string label, Category category, Severity severity) : base(label, category, severity) { }
            public OSTypeValidation(string label, Category category, Severity severity, string value, string msg) : base(label, category, severity, value, msg) { }
            public OSTypeValidation(string label, Category category, Severity severity, string errmsg) : base(label, category, severity, errmsg) { }

            public override void validate(List<string> info)
            {
                // The colon count is taken before the "os-" prefix is removed, so a name
                // containing a colon gets the line rejected and leaves the item untouched.
                if (info.Count == 1 && info[0].Split(':').Count() == 2)
                {
                    string[] validationPairs = info[0].Replace("os-", "").Split(':');
                    Value = validationPairs[0];
                    CheckedResult = validator(validationPairs[0], validationPairs[1]);
                    isActivation = true;
                }
            }
        }
        /// <summary>
        /// Setting item whose validate finds its line by label and, for SERIOUS items, applies the
        /// validator to the status.
        /// </summary>
        public class SystemSettingValidation : Validation
        {
            public override Func<string, string, bool> validator
            {
                get
                {
                    return _validator;
                }
                set
                {
                    _validator = value;
                }
            }
            Func<string, string, bool> _validator = Validation.isOKValidator;

            public SystemSettingValidation() : base() { }
            public SystemSettingValidation(string label, Category category) : base(label, category) { }
            public SystemSettingValidation(string label, Category category, Severity severity) : base(label, category, severity) { }
            public SystemSettingValidation(string label, Category category, Severity severity, string value, string msg) : base(label, category, severity, value, msg) { }
            public SystemSettingValidation(string label, Category category, Severity severity, string errmsg) : base(label, category, severity, errmsg) { }

            /// <summary>
            /// For example, label "SELinux" finds "systemSetting-SELinux:Disabled" and gets Value
            /// "Disabled", which the SELinux validator passes. A WARNING item gets CheckedResult
            /// true whatever its status says. A null validator skips all of this.
            /// </summary>
            public override void validate(List<string> info)
            {
                string systemSettingInfo = getStatus(info, this.Label);
                string[] validationPairs = systemSettingInfo.Replace("systemSetting-", "").Split(':');
                if (validator != null)
                {

                    // A missing line gives "", which splits into one part, so a setting absent
                    // from the output throws here; so does a status that itself contains a colon.
                    if (validationPairs.Count() != 2)
                    {
                        throw new Exception("System setting " + this.Label + " does not show in the validation output");
                    }
                    Value = validationPairs[1];
                    CheckedResult = true;
                    Msg = null;
                    //If SERIOUS, valid is false when it is not ok.
                    if ((this.Severity & Severity.SERIOUS) != 0)
                    {
                        // Valid is set explicitly here, while WARNING items leave it to be derived
                        // from CheckedResult on first read.
                        CheckedResult = validator(validationPairs[0], validationPairs[1]);
                        Valid = (bool)CheckedResult;

                        if (!Valid && Msg != null)
                        {
                            if (Msg.IndexOf(" ") != 0)
                            {
                                Msg = " " + Msg;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Package item whose validate reads the line
        /// "package-&lt;name&gt;:&lt;status&gt;:&lt;version&gt;" matched by package name.
        /// </summary>
        public class PackageValidation : Validation
        {
            public PackageValidation() : base() { }
            public PackageValidation(string label, Category category) : base(label, category) { }
            public PackageValidation(string label, Category category, Severity severity) : base(label, category, severity) { }
            public PackageValidation(string label, Category category, Severity severity, string value, string msg) : base(label, category, severity, value, msg) { }
            public PackageValidation(string label, Category category, Severity severity, string errmsg) : base(label, category, severity, errmsg) { }

            public override void validate(List<string> info)
            {
                //<package-yum-utils.noarch:OK:3.3.0-1.el7.centos>
                string packageAndStatus = getPackageStatus(info, this.Label);
                string[] validationPairs = packageAndStatus.Replace("package-", "").Split(':');
                // An absent package gives "" and splits into one part, so this throws; a line
                // whose version contains a raw colon also fails the three-part test.
                if (validationPairs.Count() != 3)
                {
                    throw new Exception("Package " + this.Label + " does not show in the validation output");
                }
                //Ubuntu typically used URL encoding ':' to '%3A' and '%' to '%25' in debuginfo package names,
                //so we need to convert them back to the original characters.
                Value = validationPairs[2].Replace("%3A",":").Replace("%25","%");
                CheckedResult = true;
                Msg = null;
                // Any status containing "OK" passes; unlike isOKValidator, this test is
                // case-sensitive. Otherwise CheckedResult becomes false, and Valid follows it on
                // first read.
                if (!validationPairs[1].Contains("OK"))
                {
                    // The Value getter returns an empty version as the bracketed not-checked text,
                    // so the Contains test is what catches it. Either way, a failed package with
                    // no version shows as not found.
                    if (string.IsNullOrEmpty(Value) || Value.Contains(Strings.Error_Validataion_NotChecked))
                    {
                        Value = Strings.Report_Item_Not_Found;
                    }
                    CheckedResult = false;

                    if (Msg != null)
                    {
                        if (Msg.IndexOf(" ") != 0)
                        {
                            Msg = " " + Msg;
                        }
                    }
                }
            }
        }
    }
}
