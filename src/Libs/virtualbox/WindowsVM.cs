using System;
using System.IO;
using System.Linq;
using SbxWizard.Libs.sandbox;
using SbxWizard.Resources;

namespace SbxWizard.Libs.virtualbox
{
    /// <summary>
    /// Windows guest: the precheck, validation and activation tools run by autoplay from an
    /// attached ISO and write their lines to the serial port, which VirtualBox saves to
    /// SerialOuputFile.
    /// </summary>
    internal class WindowsVM : VM
    {
        // Office licence lines of the activation tool, one per installed version, in the form
        // ospp.vbs prints, e.g. "office2016-LICENSE STATUS:  ---LICENSED---". The upper case keeps
        // them out of IsLicensed, which reads the OS line "License Status: Licensed".
        private const string OFFICE_LICENSE_STATUS = "LICENSE STATUS:";
        private const string OFFICE_LICENSED = "---LICENSED---";

        public WindowsVM(VBoxManage oVBoxManage, string vmname)
            : base(oVBoxManage, vmname)
        {
        }

        public static bool recognize(string osType)
        {
            // VirtualBox's Windows OS types all start with it, as ids (windows10_64) and as the
            // descriptions showvminfo prints (windows 10 (64-bit)).
            return osType.StartsWith("windows");
        }

        public override string GraphicsControllerType
        {
            get { return "vboxsvga"; }
        }

        public override bool isSTART
        {
            get { return isStartPrerequisites; }
        }

        public override bool isEND
        {
            get { return isFinishOptimize; }
        }

        public override bool IsPrecheckLaunched
        {
            get { return isPRECHECKSTART; }
        }

        public override bool isValidationLaunched
        {
            get { return isSTART; }
        }

        public override bool OSLicensed
        {
            get { return IsLicensed == true; }
        }

        /// <summary>
        /// True when every Office licence line reads licensed, so also when no Office is installed.
        /// </summary>
        public override bool OfficeLicensed
        {
            get
            {
                if (VMOutputRawData == null) return false;
                return VMOutputRawData.Where(k => k.Contains(OFFICE_LICENSE_STATUS)).All(k => k.Contains(OFFICE_LICENSED));
            }
        }

        public override bool isLicensed(string version)
        {
            if (VMOutputRawData == null) return false;
            return VMOutputRawData.Where(k => k.Contains("office" + version + "-" + OFFICE_LICENSE_STATUS)).Any(k => k.Contains(OFFICE_LICENSED));
        }

        public override void refreshVMOutput()
        {
            // VirtualBox keeps the file open while the VM runs, so it is opened shared.
            using (var FS = new FileStream(SerialOuputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var SR = new StreamReader(FS, vmEncoding))
                {
                    this.VMOutputRawData = SR.ReadToEnd().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                }
            }
        }

        public override void VM_PreChk(int timeout)
        {
            waitForTool(timeout, () => IsPrecheckLaunched, () => isDETACHPRECHECK);
        }

        public override void VM_SysChk(int timeout, CallBack callback = null)
        {
            waitForTool(timeout, () => isValidationLaunched, () => isEND, callback);
        }

        public override void VM_ActChk(int timeout)
        {
            waitForTool(timeout, () => isACTSTART, () => isACTEND);
        }

        /// <summary>
        /// Attaches ISOFile, starts the VM when it is not running, then every 5 s asks VirtualBox
        /// for the VM's state, so that a pending cancel ends the wait, and reads the output until
        /// the tool's end marker; timeout counts seconds. Until the tool's start marker appears,
        /// the ISO is attached again on each poll, so a missed autoplay is given another chance.
        /// </summary>
        private void waitForTool(int timeout, Func<bool> isToolStart, Func<bool> isToolEnd, CallBack callback = null)
        {
            DateTime deadline = DateTime.Now.AddSeconds(timeout);
            attachISO();
            if (!isRunning())
            {
                start("");
            }
            while (DateTime.Now < deadline)
            {
                System.Threading.Thread.Sleep(5 * 1000);
                refreshInfo();
                refreshVMOutput();
                if (isToolEnd())
                {
                    return;
                }
                if (!isToolStart())
                {
                    attachISO();
                }
                // The callback runs once, when the tool asks for its ISO to be detached.
                else if (callback != null && isDETACHISO)
                {
                    callback();
                    callback = null;
                }
            }
            throw new VMExcepstion.ValidationException(Strings.Report_Timeout_Error);
        }
    }
}
