using SbxWizard.Libs.virtualbox;
using SbxWizard.Resources;
using System;
using System.Management;
using System.Windows.Controls;

namespace SbxWizard.View
{
    /// <summary>
    /// VboxDetection.xaml 的互動邏輯
    /// </summary>
    public partial class VboxDetection : UserControl
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The VirtualBox installer sets VBOX_MSI_INSTALL_PATH; without it the registry InstallDir
        /// is used.
        /// </summary>
        public static string VBoxInstallationPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("VBOX_MSI_INSTALL_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    path = new VBoxAPI().VBoxHome;
                }
                return path;
            }
        }

        /// <summary>
        /// True only when every processor reports virtualization enabled in firmware.
        /// </summary>
        public static bool IsEnableVT
        {
            get
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT VirtualizationFirmwareEnabled FROM Win32_Processor"))
                {
                    foreach (ManagementBaseObject processor in searcher.Get())
                    {
                        if (!object.Equals(processor["VirtualizationFirmwareEnabled"], true))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// 6.0 and later: VBoxManage.ListNatNets reads both the pre-7.0 and the 7.0 listing.
        /// </summary>
        public bool IsAcceptVBox { get; private set; }

        public VboxDetection()
        {
            InitializeComponent();
        }

        public void Check_Vbox_Version()
        {
            string version = null;
            try
            {
                version = new VBoxManage(VBoxInstallationPath).Version;
            }
            catch (Exception ex)
            {
                // A missing VBoxManage.exe or an unreadable version both count as not installed.
                _log.Error(ex.Message);
            }

            if (string.IsNullOrEmpty(version))
            {
                IsAcceptVBox = false;
                this.tbVBoxVersion.Text = Strings.UC_VboxDetection_NotFound;
            }
            else
            {
                IsAcceptVBox = new Version(version).CompareTo(new Version("6.0")) >= 0;
                this.tbVBoxVersion.Text = string.Format(IsAcceptVBox ? Strings.UC_VboxDetection_Accepted : Strings.UC_VboxDetection_NotAccepted, version);
            }
            _log.Info(string.Format("VirtualBox version:{0}, accepted:{1}", version, IsAcceptVBox));

            this.tbVT.Text = IsEnableVT ? Strings.UC_VboxDetection_VT_Enabled : Strings.UC_VboxDetection_VT_Disabled;
            MainWindow.CanSelectNextPage = IsAcceptVBox;
        }
    }
}
