/*
 * Prepares a VirtualBox VM as a sandbox and reports each step's progress and result through the
 * shared static processSBX object. The static cloneOVA or importOVA runs first. It produces the
 * temporary VM name and records the source's machine and hardware UUIDs in static fields, which
 * assignHardwareUUID later copies onto the VM. Instances wrap the VM given to the constructor.
 * prepareVMSetting runs the name, config, storage, media registry, UUID and graphics steps in a
 * fixed order, then calls the subclass hooks for network and initialization. Failures set flags
 * and ErrMsg on SbxResult before throwing, so the caller can show what went wrong.
 */
using System.Net.Sockets;
using log4net;
using Microsoft.Win32;
using Renci.SshNet.Common;
using SbxWizard.Libs.interfaces;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Libs.virtualbox.VMExcepstion;
using SbxWizard.Resources;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml;

namespace SbxWizard.View.PrepareSBX
{
    /// <summary>
    /// Subclasses supply the OS-specific hooks and the overall process() sequence, and reuse the
    /// protected helpers below.
    /// </summary>
    public abstract class ProcessorBase
    {
        /// <summary>
        /// These are shared by every instance and stay empty until cloneOVA or checkVboxOVA fills
        /// them; assignHardwareUUID and the UUID log lines read them.
        /// </summary>
        public static string HardwareUUID = string.Empty;
        public static string MachineUUID = string.Empty;
        /// <summary>
        /// Must be assigned before any method here runs, since every method dereferences it without
        /// a null check.
        /// </summary>
        public static ProcessingSBX processSBX = null;

        protected VM oVM;
        /// <summary>
        /// prepareVMSetting calls prepareVMSettingNetwork and initializeVM inside its try block;
        /// precheckVM and validateVM are not called from this class.
        /// </summary>
        protected abstract void prepareVMSettingNetwork();
        protected abstract void initializeVM();
        protected abstract void precheckVM();
        protected abstract void validateVM();
        public abstract void process();

        /// <summary>
        /// Clone or copy the original Vbox
        /// </summary>
        /// <param name="TargetVM"></param>
        public static void cloneOVA(string TargetVM, bool NeedClone)
        {
            // With NeedClone the source is stopped and cloned, and the clone becomes the temp VM;
            // otherwise the source itself becomes the temp VM and is shut down gracefully.
            ProcessingSBX._log.Info("Start to clone the vm...");
            processSBX.SourceVMName = TargetVM;
            
            if (NeedClone)
            {
                processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_CloneVM;
                ProcessingSBX.vBoxManage.StopVM(TargetVM);
                // The fixed 3-second pause gives the stop time to settle before the clone is
                // taken.
                System.Threading.Thread.Sleep(3000);
                ProcessingSBX.vBoxManage.CloneVM(TargetVM);
                processSBX.AsycChangTbDetailStatus = Environment.NewLine;
                // TempVMGuid is only read after CloneVM, which sets it to the clone.
                processSBX.TempVMName = ProcessingSBX.vBoxManage.TempVMGuid;
            }
            else
            {
                ProcessingSBX.vBoxManage.TempVMGuid = TargetVM;
                processSBX.TempVMName = TargetVM;
                ProcessingSBX.vBoxManage.GracefulShutdown(TargetVM);
            }
            
            // The UUIDs are read from TargetVM, the source, so the temp VM can later be given the
            // source's identity through assignHardwareUUID.
            var vm = new VM(ProcessingSBX.vBoxManage, TargetVM);
            MachineUUID = vm.MachineUUID;
            HardwareUUID = vm.HardwareUUID;
        }

        /// <summary>
        /// Check whether it is a vboxOVA
        /// </summary>
        /// <param name="TargetVM"></param>
        private static void checkVboxOVA(string TargetVM)
        {
            // The OVA descriptor is parsed and its VirtualBox flag is stored on the result, then
            // read back through Valid.
            var ova = new OVA(TargetVM);
            ova.Parse();
            processSBX.SbxResult.VBoxOVA.CheckedResult = ova.IsVboxOVA;
            
            if (!processSBX.SbxResult.VBoxOVA.Valid)
            {
                processSBX.SbxResult.VBoxOVA.Msg = Strings.Error_Validataion_VBoxOVA_Desc;
                processSBX.SbxResult.VBoxOVA.Value = Strings.Error_Validataion_VBoxOVA_Title;
                processSBX.SbxResult.IsVMSettingError = true;
                processSBX.SbxResult.ErrMsg = Strings.Error_Validation_Invalidated_VM;
                ProcessingSBX._log.Error("VirtualBox was not used to prepare the specified OVA file.");
                throw new ValidationException(Strings.UC_ProcessingSBX_OVA_Error);
            }

            // The UUIDs are recorded only when the check passes, because the failure path throws
            // first.
            MachineUUID = ova.OvaMachineUuid;
            HardwareUUID = ova.OvaHardwareUuid;
        }

        /// <summary>
        /// Import the specified image
        /// </summary>
        /// <param name="TargetVM"></param>
        public static void importOVA(string TargetVM)
        {
            ProcessingSBX._log.Info("Start to import the ova...");
            processSBX.SourceOVAName = Path.GetFileName(TargetVM);
            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_ImportImage;
            // The check runs before ImportOVA, so an OVA not prepared by VirtualBox is rejected
            // without being imported.
            checkVboxOVA(TargetVM);
            ProcessingSBX.vBoxManage.ImportOVA(TargetVM);
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;
            // TempVMGuid is read after ImportOVA, which sets it to the imported VM.
            processSBX.TempVMName = ProcessingSBX.vBoxManage.TempVMGuid;
        }

        public ProcessorBase(VM oVM)
        {
            this.oVM = oVM;
        }

        protected void dettachSerialPort()
        {
            processSBX.dettachVM(oVM);
        }

        protected void attachSerialPort()
        {                                      
            // The status text and its closing newline are both written before the attach runs, so
            // the status line is complete even if AttachSerialPort throws.
            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_AttachSerialPort;
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;

            oVM.AttachSerialPort();
        }

        public void deAttachISO()
        {
            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_DetachISO;
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;

            // The VM info is refreshed before detaching so the detach works on the VM's current
            // state.
            oVM.refreshInfo();
            oVM.dettachISO();
        }              

        public void doAntiEvasion()
        {
            // The stage advances on every call, even when anti-evasion is disabled or has already
            // succeeded.
            processSBX.nextStage();
           
            // Once IsAntiEvasionSuccess is true, later calls skip the optimisation. A failed
            // attempt is only logged and never throws, so preparation continues.
            if (processSBX.EanbleAntiEvasion && processSBX.SbxResult.IsAntiEvasionSuccess==false)
            {
                ProcessingSBX._log.Info(string.Format("{0} is enabling hardware optmisation!", processSBX.TempVMName));
                if (processSBX.doAntievasion(oVM) == true)
                {
                    processSBX.SbxResult.IsAntiEvasionSuccess = true;
                }
                else
                {
                    ProcessingSBX._log.Warn(string.Format("{0} is not able do hardware optmisation!", processSBX.TempVMName));
                }
            }
        }

        protected void stopVM()
        {
            // Up to three stop attempts with 3 seconds between them, ending early once the VM is
            // off. If the VM stays up, that is three stops plus 9 seconds of waiting before the
            // fixed 5-second pause.
            for (int i = 0; i < 3; i++)
            {
                ProcessingSBX.vBoxManage.StopVM(processSBX.TempVMName);
                if (oVM.isRunning() == false)
                    break;
                System.Threading.Thread.Sleep(3000);
            }

            System.Threading.Thread.Sleep(5000);

            // A VM still running after all attempts aborts validation, and ErrMsg and the
            // exception carry the same text.
            if (oVM.isRunning() == true)
            {
                ProcessingSBX._log.Error(processSBX.TempVMName + " cannot power off");
                processSBX.SbxResult.ErrMsg = string.Format("Unable to power off {0}, the sandbox validation was unsuccessful.", processSBX.TempVMName);
                throw new ValidationException(string.Format("Unable to power off {0}, the sandbox validation was unsuccessful.", processSBX.TempVMName));
            }
        }

        public void startVMwithMessage()
        {
            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_PowerUpVM;
            oVM.start("");
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;
        }

        private void validateVMSettingVMName()
        {
           
            // The name must be one or more ASCII letters, digits, underscores or hyphens. For
            // example, "vm_01-a" passes, while "my vm" (a space) and an empty name fail.
            if (!Regex.IsMatch(processSBX.TempVMName, @"^[a-zA-Z0-9_\-]+$"))
            {
                processSBX.SbxResult.IsVMSettingError = true;
                processSBX.SbxResult.ErrMsg = Strings.Error_Validation_Invalidated_VM;
                throw new ValidationException(Strings.Error_Wrong_VMName);
            }

            processSBX.SbxResult.TempVMName.CheckedResult = true;
        }

        private XmlDocument prepareVMSettingVMConfig()
        {
            // A missing file and a file that fails to load both surface as FileNotFoundException;
            // the load error's own message is only logged.
            if (!File.Exists(oVM.CfgFile))
            {
                throw new FileNotFoundException(string.Format("{0} is not found for {1}", oVM.CfgFile, oVM.VMName));
            }

            XmlDocument vboxfile = null;

           
            // Load xml file
            try
            {
                vboxfile = new XmlDocument();
                vboxfile.Load(oVM.CfgFile);
            }
            catch (Exception ex)
            {
                ProcessingSBX._log.Error(ex.Message);
                throw new FileNotFoundException(string.Format("{0} is not found for {1}", oVM.CfgFile, oVM.VMName));
            }

            return vboxfile;
        }

        private void prepareVMSettingStorage()
        {
            //Apply stoage
            try
            {
                ProcessingSBX._log.Info(string.Format("Start to apply {0} storage controller to {1}", oVM.VMName, VM.IDE));               
                // Any storage failure becomes a ValidationException carrying the storage-config
                // message, and the original exception is only logged.
                oVM.applyStorages();
                ProcessingSBX._log.Info(string.Format("Success to apply {0} storage controller to {1}", oVM.VMName, VM.IDE));
            }
            catch (Exception ex)
            {
                ProcessingSBX._log.Error(string.Format("Fails to apply {0} storage controller to {1}", oVM.VMName, VM.IDE));
                ProcessingSBX._log.Error(ex.Message);
                processSBX.SbxResult.IsVMSettingError = true;
         
                throw new ValidationException(Strings.Error_Validation_Storage_Config);
            }
        }

        private void prepareVMSettingMediaRegistry(XmlDocument vboxfile)
        {
            //Reapir Vbox config file
            try
            {

                // The MediaRegistry is rebuilt only when the loaded config has no
                // VirtualBox/Machine/MediaRegistry node; an existing node is left untouched.
                XmlNode node = vboxfile.SelectSingleNode("VirtualBox/Machine/MediaRegistry");

                if (node == null)
                {
                    ProcessingSBX._log.Info(string.Format("Recover Vbox {0} MediaRegistry.", oVM.VMName));
                    oVM.recoverMediaRegistry();
                }
            }
            catch (Exception ex)
            {
                ProcessingSBX._log.Error(string.Format("Fails to Recover {0} MediaRegistry", oVM.VMName));
                ProcessingSBX._log.Error(ex.Message);
                processSBX.SbxResult.IsVMSettingError = true;

                // A ThirdPartyException gets the find-support message; every other failure is
                // reported as a storage-config error.
                if (ex is ThirdPartyException)
                {
                    throw new ValidationException(Strings.Vbox_Error_FindSupport);
                }
               
                throw new ValidationException(Strings.Error_Validation_Storage_Config);
            }
        }

        private void prepareVMSettingUUIDs(XmlDocument vboxfile)
        {
            try
            {
                ProcessingSBX._log.Info(string.Format("Start to apply {0} machine UUID", oVM.VMName));
                // The loaded document is passed by ref, so applyMachineuuid can work on or replace
                // it. The hardware UUID is applied only after the machine UUID succeeds.
                oVM.applyMachineuuid(ref vboxfile);
                ProcessingSBX._log.Info(string.Format("Success to apply {0} machine UUID {1}", oVM.VMName, oVM.MachineUUID));

                ProcessingSBX._log.Info(string.Format("Start to apply {0} hardware UUID {1}", oVM.VMName, HardwareUUID));
                oVM.applyHWuuid();
                ProcessingSBX._log.Info(string.Format("Success to apply {0} hardware UUID {1}", oVM.VMName, oVM.HardwareUUID));
            }
            catch (Exception ex)
            {
                ProcessingSBX._log.Error(string.Format("Fails to apply the new hardware uuid {0} to {1}, keep going to prepare this sandbox", HardwareUUID, oVM.VMName));
                ProcessingSBX._log.Error(ex.Message);
                processSBX.SbxResult.IsVMSettingError = true;
                // The original exception is rethrown unchanged after the flag is set, so callers
                // see its real type.
                throw;
            }
        }

        private void prepareVMSettingGraphics()
        {
            //Apply graphics controller to VGA
            try
            {
                ProcessingSBX._log.Info(string.Format("Start to apply {0} graphics controller to VGA", oVM.VMName));
                oVM.applyGraphics();
                ProcessingSBX._log.Info(string.Format("Success to apply {0} graphics controller to VGA", oVM.VMName));
            }
            catch (Exception ex)
            {
                ProcessingSBX._log.Error(string.Format("Fails to apply {0} graphics controller to VGA", oVM.VMName));
                ProcessingSBX._log.Error(ex.Message);
                processSBX.SbxResult.IsVMSettingError = true;

                // Graphics failures are reported with the VGA-setting message, whatever the
                // underlying error.
                throw new ValidationException(Strings.Error_Validation_VGA_setting_fail);
            }
        }

        public void prepareVMSetting()
        {
            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_CheckVMSettings;
            // Pointing currentValidation at VMsettings makes any failure below count against the
            // VM settings check.
            processSBX.currentValidation = processSBX.SbxResult.VMsettings;
            validateVMSettingVMName();
            // The config is loaded once, after the name check, and the same document is shared by
            // the media registry and UUID steps.
            var vboxfile = prepareVMSettingVMConfig();
            prepareVMSettingStorage();
            prepareVMSettingMediaRegistry(vboxfile);
            prepareVMSettingUUIDs(vboxfile);
            prepareVMSettingGraphics();
            // Only the subclass hooks and the final result assignments sit inside this try. Errors
            // from the earlier steps propagate with the messages those steps set.
            try
            {
                prepareVMSettingNetwork();//Linux and windows implement their own network strategy.
                initializeVM();//Linux and windows have their own initialization strategy.
                processSBX.SbxResult.OSType.Value = oVM.OSType;
                processSBX.SbxResult.VMsettings.CheckedResult = true;
                processSBX.SbxResult.VMsettings.Value = Strings.UC_ProcessingSBX_Done;
            }
            catch (Exception)
            {
                processSBX.SbxResult.IsVMSettingError = true;
                processSBX.SbxResult.ErrMsg = Strings.Error_Validation_Invalidated_VM;
                throw;
            }
            finally
            {
                // The finally block reports device presence and the NIC count on both success and
                // failure, so the summary is filled even when preparation aborts.
                processSBX.SbxResult.IDE.CheckedResult = oVM.hasIDE;
                processSBX.SbxResult.CDROM.CheckedResult = oVM.hasCDROM;
                processSBX.SbxResult.DISK.CheckedResult = oVM.hasVDI || oVM.hasVMDK;
                processSBX.SbxResult.NIC.CheckedResult = oVM.hasOneNic;

                processSBX.SbxResult.NIC.Value = oVM.ConnectedNIC.Count.ToString();

                processSBX.SbxResult.CurrentVMSettings = oVM.CurrentVMSettings;
            }
            // The closing newline is written only on success, because any exception above leaves
            // before reaching it.
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;
        }

        public void assignHardwareUUID()
        {
            //Apply HardwareUUID based on the information in .ove
            if (string.IsNullOrEmpty(HardwareUUID))
            {
                oVM.HardwareUUID = MachineUUID;
            }
            else
            {
                oVM.HardwareUUID = HardwareUUID;
            }

        }

        protected void estimateOVASize()
        {
            //Estimate the size of the OVA for exporting
            processSBX.SbxResult.ExportOVASize = oVM.ExportOVASize;
        }

        protected void insertISO(string path)
        {
            //Insert ISO
            oVM.ISOFile = path;
        }

        protected void precheckVMInnerInfo()
        {
            try
            {
                // 480 is passed to VM_PreChk. On any failure a screenshot is saved as
                // <VMName>_screenshot.png in the log folder under the current directory, and the
                // original exception is rethrown.
                oVM.VM_PreChk(480);
            }
            catch (Exception)
            {
                //Take Screenshot
                processSBX.SbxResult.ErrMsg = Strings.UC_ProcessingSBX_AutoPlay_Error;
                string[] paths = { Directory.GetCurrentDirectory(), "log", oVM.VMName + "_screenshot.png" };
                ProcessingSBX.vBoxManage.TakeScreenshot(oVM.VMName, Path.Combine(paths));
                throw;
            }
            
            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_PrecheckWinSettings;
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;
        }

        protected void validateVMInnerInfo(CallBack callback= null)
        {
            try
            {
                // The optional callback is handed to VM_SysChk. A Windows failure always
                // overwrites ErrMsg, while a Linux failure keeps any message already set, such as
                // one set during the check, and fills in the generic one only when empty.
                oVM.VM_SysChk(480, callback);
            }
            catch (Exception)
            {
                if(oVM is WindowsVM)
                {
                    processSBX.SbxResult.ErrMsg = Strings.UC_ProcessingSBX_AutoPlay_Error;
                }
                else if(oVM is LinuxVM)
                {
                    if(string.IsNullOrEmpty(processSBX.SbxResult.ErrMsg))
                    { 
                        processSBX.SbxResult.ErrMsg = Strings.UC_ProcessingSBX_No_Execution_Error;
                    }
                }
                throw;
            }


            // The completed-check status text is chosen by the VM's runtime subtype; any other
            // subtype writes only the newline.
            if (oVM is WindowsVM)
            {
                processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_CheckWinSettings;
            }
            else if (oVM is LinuxVM)
            {
                processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_CheckLinuxSettings;
            }
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;
        }
    }

}
