/*
 * Runs an in-guest validation tool on a Linux VirtualBox VM and follows its progress. VM_SysChk
 * attaches the tool ISO, mounts it over SSH, copies and starts the script, then repeatedly pulls
 * the script's output file back over SCP into VMOutputRawData. The marker properties scan those
 * lines to pick the next phase: start, terminate, ISO detach with optional package install, or
 * end. refreshVMOutput has to run before each marker check, or the check reads stale lines. The
 * static support and recognize methods classify OS type strings by a normalized family name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox.VBoxExcepstion;
using SbxWizard.Resources;
using log4net;

namespace SbxWizard.Libs.virtualbox
{
    internal class LinuxVM : VM
    {
        public LinuxVM() { }
        public LinuxVM(VBoxManage oVBoxManage)
        {
            this.oVBoxManage = oVBoxManage;
        }
        public LinuxVM(VBoxManage oVBoxManage, string vmname)
        {
            // ShowVMInfo is called before DicVMInfo is read, so VMInfo is taken after the query
            // for this VM name.
            this.VMName = vmname;
            this.oVBoxManage = oVBoxManage;
            this.oVBoxManage.ShowVMInfo(VMName);
            this.VMInfo = oVBoxManage.DicVMInfo;
        }

        /// <summary>
        /// Terminate on an unacceptable OS type or architecture
        /// </summary>
        private bool meetTerminateCriteria
        {
            get
            {
                // Each check runs only when its data is present, so an empty OSInfo or empty
                // OSBitLength skips that check. The result is true if either one fails; for
                // example, a valid OS type with an invalid bit length still terminates.
                bool terminate = false;
                if (OSInfo.Count > 0)
                {
                    Results.Validation vali = Results.getValidatedLinuxOSType(OSInfo);
                    terminate |= !vali.Valid;
                }
                if (OSBitLength.Length > 0)
                {
                    
                    Results.Validation vali = Results.getValidatedLinuxOSBit(OSBitLength);
                    terminate |= !vali.Valid;
                }
                return terminate;
            }
        }

        public override string GraphicsControllerType
        {
            // The same controller type is returned for every Linux guest.
            get { return "vmsvga"; }
        }

        public override bool isEND
        {
            get
            {
                // A null VMOutputRawData means no output has been read yet, so none of the markers
                // counts as seen.
                if (VMOutputRawData == null) return false;
                // True only when exactly one line holds the marker; zero lines, or two or more,
                // give false.
                return VMOutputRawData.Where(k => k.Contains("VAIPTEND")).ToList().Count == 1;
            }
        }

        public override bool isSTART
        {
            get
            {
                if (VMOutputRawData == null) return false;
                return VMOutputRawData.Where(k => k.Contains("VAIPTSTART")).ToList().Count == 1;
            }
        }

        public bool isINSTALLFAIL
        {
            get
            {
                if (VMOutputRawData == null) return false;
                // Unlike the start and end markers, any number of matching lines counts as a
                // failure.
                return VMOutputRawData.Where(k => k.Contains("INSTALLFAIL")).ToList().Count > 0;
            }
        }

        public bool isISOVALIDATIONFAIL
        {
            get
            {
                if (VMOutputRawData == null) return false;
                return VMOutputRawData.Where(k => k.Contains("ISOVALIDATIONFAIL")).ToList().Count > 0;
            }
        }

        public override void dettachISO()
        {
            try
            {
                // The disc is ejected inside the guest only when an ISO device is attached; any
                // failure is logged and rethrown.
                if (AttachISODevice.Count() > 0)
                    ejectLinuxISO();
                base.dettachISO();
            }
            catch (Exception ex)
            {
                _log.Error("Error happened when trying to dettaching iso: " + ex.Message);
                throw ex;
            }
        }

        private void retrieveValidationOuput()
        {
            // Scp validation output
            string remote_file_path = "/dev/shm/validation_output.log";
            // Up to three attempts, 1500 ms apart. A final failure is only logged, so the caller
            // carries on with whatever ScpOutputFile already holds.
            int maxRetry = 3;
            int waitTime = 1500;// ms
            for (int retryIndex = 1; retryIndex <= maxRetry; retryIndex++)
            {
                try
                {
                    SCP.transfer(remote_file_path, ScpOutputFile);
                    break;
                }
                catch (Exception ex)
                {
                    if (retryIndex >= maxRetry)
                    {
                        _log.Error("Failed to retrive validation output: " + ex.Message);
                    }
                    else
                    {
                        // waitTime / 1000 is integer division, so 1500 ms is logged as 1 second.
                        _log.Warn(String.Format("Failed to retrive validation output({0}/{1}), sleep {2} seconds.", retryIndex, maxRetry, waitTime / 1000));
                        System.Threading.Thread.Sleep(waitTime);
                    }
                }
            }
        }

        private void retrieveValidationDebug()
        {
            // Scp validation debug log
            string remote_file_path = "/dev/shm/validation_debug.log";
            // Uses the same three-attempt retry as retrieveValidationOuput, but copies the debug
            // log into ScpDebugFile.
            int maxRetry = 3;
            int waitTime = 1500;// ms
            for (int retryIndex = 1; retryIndex <= maxRetry; retryIndex++)
            {
                try
                {
                    SCP.transfer(remote_file_path, ScpDebugFile);
                    break;
                }
                catch (Exception ex)
                {
                    if (retryIndex >= maxRetry)
                    {
                        _log.Error("Failed to retrive validation output: " + ex.Message);
                    }
                    else
                    {
                        _log.Warn(String.Format("Failed to retrive validation output({0}/{1}), sleep {2} seconds.", retryIndex, maxRetry, waitTime / 1000));
                        System.Threading.Thread.Sleep(waitTime);
                    }
                }
            }
        }

        public override bool isValidationLaunched
        {
            get
            {
                // Validation counts as launched once OSInfo has any entries.
                return OSInfo.Count > 0;
            }
        }

        private static string getCleanOSType(string osType)
        {
            // Lowercases the string, removes spaces, splits at the first run of digits,
            // underscores or '(' and keeps the first piece. "RedHat_64" becomes "redhat", "Ubuntu
            // (64-bit)" becomes "ubuntu" and "Other Linux 2.6" becomes "otherlinux". A null osType
            // throws at ToLower.
            return (System.Text.RegularExpressions.Regex.Split(osType.ToLower().Replace(" ", ""), "[0-9_(]+"))[0].Trim();
        }

        public static bool support(string osType)
        {
            System.Collections.Generic.List<string> supportedOS = new System.Collections.Generic.List<string>() {
                "redhat",
                "ubuntu"
            };
            // Only the redhat and ubuntu families are supported; both also appear in the wider
            // recognize list.
            if (supportedOS.Contains(getCleanOSType(osType))) return true;
            return false;
        }

        public static bool recognize(string osType)
        {
            System.Collections.Generic.List<string> recognizedOS = new System.Collections.Generic.List<string>() {
                "linux",
                "otherlinux",
                "archlinux",
                "debian",
                "opensuse",
                "fedora",
                "gentoo",
                "mandriva",
                "redhat",
                "turbolinux",
                "ubuntu",
                "xandros",
                "oracle"
            };
            if (recognizedOS.Contains(getCleanOSType(osType))) return true;
            return false;
        }

        private void ejectLinuxISO()
        {
            // The starting run state is saved so the VM is put back in it afterwards. A stopped VM
            // is started and given 10 seconds before the SSH commands run.
            bool isRunningBefore = this.isRunning();
            if (!this.isRunning())
            {
                this.start("");
                System.Threading.Thread.Sleep(10 * 1000); // Wait 10 seconds to make sure system peripherals is ready
            }
            // Recursively unmounts the mount point that VM_SysChk created, then ejects the disc.
            // The SSH results are not checked.
            SSH.execute("umount -R /dev/shm/media");
            SSH.execute("eject /dev/cdrom");
            if (!isRunningBefore)
            {
                // The VM is stopped only if it was off before the eject, followed by a 5-second
                // pause.
                stop("");
                System.Threading.Thread.Sleep(5 * 1000);
            }
        }

        // Retrieves validation output and debug log through SCP
        public override void refreshVMOutput()
        {
            retrieveValidationOuput();
            retrieveValidationDebug();

            // FileShare.ReadWrite lets the file open even while another handle is writing it.
            // Splitting on "\n" leaves "\r" on CRLF lines and an empty last entry, which the
            // Contains-based marker checks tolerate.
            using (var FS = new System.IO.FileStream(ScpOutputFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                using (var SR = new System.IO.StreamReader(FS, vmEncoding))
                {
                    this.VMOutputRawData = SR.ReadToEnd().Split(new string[] { "\n" }, StringSplitOptions.None);
                }
            }
        }

        public override void VM_SysChk(int timeout, CallBack getISOFromUser)
        {
            // Starting from an empty array makes the first pass take the start phase. timeout
            // counts loop passes, each of which sleeps about 5 seconds, not seconds.
            VMOutputRawData = new string[] { };

            for (int i = 0; i < timeout; i++)
            {
                // Once the start marker is seen, or ten or more lines have arrived, a pass only
                // refreshes the output. Otherwise the tool is set up and launched again on every
                // pass.
                if (isSTART || VMOutputRawData.Length >= 10)
                {
                    refreshVMOutput();
                }
                else
                {
                    _log.Debug("Validation: Start phase");
                    // On the 26th start-phase pass (i == 25) the guest is rebooted. Past i == 60
                    // the run gives up with an empty-package validation error.
                    if (i == 25)
                    {
                        reboot(); 
                    }
                    if (i > 60)
                    {
                        throw new VMExcepstion.ValidationException(Strings.UC_ProcessingSBX_Empty_Package_Validation_Error);
                    }
                    attachISO();
                    System.Threading.Thread.Sleep(5 * 1000);
                    // When a getISOFromUser callback is supplied, the script is started with the
                    // retry-with-ISO option instead of printing all checks.
                    string command = "--print-all-chk";
                    if (getISOFromUser != null)
                        command = "--retry-with-iso";
                    _log.Debug("Validation: SSH execute `mkdir -p /dev/shm/media`");
                    SSH.execute("mkdir -p /dev/shm/media"); // Try to create mount point if it doesn't exist
                    _log.Debug("Validation: SSH execute `mount /dev/cdrom /dev/shm/media`");
                    SSH.execute("mount /dev/cdrom /dev/shm/media");
                    
                    _log.Debug("Validation: SSH execute `rm -rf /tmp/validation_scripts && mkdir -p /tmp/validation_scripts`");
                    // The scripts folder is deleted and recreated so that no files from an earlier
                    // run are mixed with the ones copied from the disc.
                    SSH.execute("rm -rf /tmp/validation_scripts && mkdir -p /tmp/validation_scripts");
                    _log.Debug("Validation: SSH execute `cp -f /dev/shm/media/* /tmp/validation_scripts`");
                    SSH.execute("cp -f /dev/shm/media/* /tmp/validation_scripts");
                    _log.Debug("Validation: SSH execute `cd /tmp/validation_scripts && bash SandboxValidationTool.sh " + command + "`");
                    SSH.execute("cd /tmp/validation_scripts && bash SandboxValidationTool.sh " + command);
                    // continue skips the phase checks below; the next pass first re-tests whether
                    // the script has started.
                    refreshVMOutput();
                    continue;
                }
                // Phase checks run in this order: terminate, detach, end. Termination returns
                // normally after fetching the debug log.
                if (meetTerminateCriteria)
                {
                    _log.Debug("Validation: Terminated");
                    retrieveValidationDebug();
                    return;
                }
                if (isDETACHISO)
                {
                    _log.Debug("Validation: ISO detach phase");
                    dettachISO();
                    refreshInfo();

                    // When the end marker has not appeared and a callback exists, the user
                    // supplies an ISO, which is attached before the install step runs.
                    if (!isEND && getISOFromUser != null)
                    {
                        _log.Debug("Validation: Install missing packages");
                        getISOFromUser();
                        attachISO();
                        refreshInfo();
                        SSH.execute("cd /tmp/validation_scripts && bash SandboxValidationTool.sh --install-missing-pkg");
                        // The checks below read what the install wrote.
                        refreshVMOutput();
                    }
                    // An install failure detaches the ISO and returns normally, while an ISO
                    // validation failure detaches it and then throws. Both refresh the output
                    // first.
                    if (isINSTALLFAIL)
                    {
                        refreshVMOutput();
                        refreshInfo();
                        dettachISO();
                        return;
                    }
                    if (isISOVALIDATIONFAIL)
                    {
                        refreshVMOutput();
                        refreshInfo();
                        dettachISO();
                        throw new Exception(Strings.UC_ProcessingSBX_Incorrect_installation_ISO_Error);
                    }
                }
                // Reaching the end marker finishes the run after fetching the debug log.
                if (isEND)
                {
                    _log.Debug("Validation: End phase");
                    retrieveValidationDebug();
                    return;
                }

                System.Threading.Thread.Sleep(5 * 1000);
            }
            // All timeout passes were used without an end, terminate or failure outcome: the debug
            // log is still fetched before the timeout exception.
            retrieveValidationDebug();
            throw new VMExcepstion.ValidationException(Strings.Report_Timeout_Error);
        }
    }
}
