using SbxWizard.Libs.interfaces;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Libs.virtualbox.VMExcepstion;

namespace SbxWizard.View.PrepareSBX
{
    public class ProcessorWindows : ProcessorBase
    {
        public ProcessorWindows(VM oVM)
            : base(oVM)
        {

        }

        #region Windows Ordered Steps

        protected override void precheckVM()
        {
            processSBX.currentValidation = null;
            insertISO(Plugin.PrecheckISOFile);
            startVMwithMessage();
            precheckVMInnerInfo();

            if (processSBX.SbxResult.PrecheckSandbox(oVM) == false)
            {
                processSBX.SbxResult.ErrMsg = processSBX.SbxResult.ValidationErrMessage;
                throw new ValidationException(processSBX.SbxResult.ValidationErrMessage);
            }
        }

        protected override void validateVM()
        {
            if (processSBX.SbxResult.ValidateSandbox(oVM) == false)
            {
                processSBX.SbxResult.ErrMsg = processSBX.SbxResult.ValidationErrMessage;
                throw new ValidationException(processSBX.SbxResult.ValidationErrMessage);
            }
            processSBX.SbxResult.IsValidationSuccess = true;
        }

        protected void prepareSerialOutputFile()
        {
            //the guest tools write to the serial port, which VirtualBox saves to this file
            var serialport = new Serialport(processSBX.TempVMName);
            oVM.SerialOuputFile = serialport.SpecifiedOuputFileLocation;
        }

        /// <summary>
        /// NIC 1 joins the VAIPT NAT network that the VM constructor adds while the tools run;
        /// doAntievasion puts it back on NAT.
        /// </summary>
        protected override void prepareVMSettingNetwork()
        {
            ProcessingSBX.vBoxManage.ApplyVMSetting(processSBX.TempVMName, new VMSetting(oVM.NIC1, oVM.NIC1, "natnetwork"));
            ProcessingSBX.vBoxManage.ApplyVMSetting(processSBX.TempVMName, new VMSetting("nat-network1", "nat-network1", VM.VAIPTNATNET));
        }

        protected override void initializeVM()
        {
            oVM.VM_Init(VBoxSettings.ExpectWindowsVMSettings);
        }

        public override void process()
        {
            // A retry from the result page's Skip or Reset runs the activation step only.
            if (processSBX.CurrentAction == PrepareAction.RETRY && processSBX.SbxResult.IsSkipActivation)
            {
                // The output of the last activation is read again, so the file is not emptied.
                oVM.SerialOuputFile = new BaseTransfer() { VMName = processSBX.TempVMName }.SpecifiedOuputFileLocation;
                processSBX.skip_activationchk(oVM);
                return;
            }

            prepareSerialOutputFile();
            if (processSBX.CurrentAction == PrepareAction.RETRY && processSBX.SbxResult.IsResetActivation)
            {
                processSBX.reset_antievasion(oVM);
            }
            else
            {
                oVM.VaiptVersion = App.Version;
                processSBX.nextStage();
                assignHardwareUUID();

                estimateOVASize();
                prepareVMSetting();
                attachSerialPort();

                precheckVM();

                insertISO(Plugin.ValidationISOFile);
                validateVMInnerInfo();
                deAttachISO();
                validateVM();

                stopVM();
                doAntiEvasion();
                processSBX.nextStage();
            }
            processSBX.do_activation(oVM);
        }

        #endregion
    }
}
