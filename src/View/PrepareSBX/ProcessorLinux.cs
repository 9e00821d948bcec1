/*
 * Prepares a Linux VM as a sandbox. process() runs a fixed sequence: it sets SCP file locations,
 * advances the stage, assigns the hardware UUID, estimates the export size and applies VM
 * settings. It then boots with the validation ISO, runs the in-guest check, detaches the ISO,
 * validates, stops the VM, removes the NAT forward and applies anti-evasion. During VM settings,
 * prepareVMSettingNetwork finds an SSH path by reusing the last successful address, probing
 * NAT-forwarded host ports, or asking the user in bridged mode. A working host and port are stored
 * in both SSHinfo and SbxResult, so a later run can reuse them. A SocketException anywhere in
 * process() is turned into a network ValidationException.
 */
using System.Net.Sockets;
using SbxWizard.Libs.interfaces;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Libs.virtualbox.VMExcepstion;
using SbxWizard.Resources;
using System;
using System.Windows;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace SbxWizard.View.PrepareSBX
{
    public class ProcessorLinux : ProcessorBase
    {
        public ProcessorLinux(VM oVM)
            : base(oVM)
        {

        }

        #region Linux Ordered Steps

        /// <summary>
        /// This only logs an error, since the pre-check step does not apply to Linux; process()
        /// here never calls it.
        /// </summary>
        protected override void precheckVM()
        {
            ProcessingSBX._log.Error(processSBX.TempVMName + " should not execute pre-check step since it is Linux OS.");          
        }

        protected override void validateVM()
        {

            // currentValidation is cleared so a failure here is not counted against the VM
            // settings check.
            processSBX.currentValidation = null;
            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_AdjustLinuxSettings;

            // If the in-guest validation never launched, validation fails with the no-execution
            // message.
            if (oVM.isValidationLaunched == false)
            {
                processSBX.SbxResult.ErrMsg = Strings.UC_ProcessingSBX_No_Execution_Error;
                throw new ValidationException(Strings.UC_ProcessingSBX_No_Execution_Error);
            }

            // ValidateLinuxSandbox decides the outcome. On success, ErrMsg still takes
            // ValidationErrMessage, so any text it holds carries through.
            if (processSBX.SbxResult.ValidateLinuxSandbox(oVM) == false)
            {
                processSBX.SbxResult.ErrMsg=processSBX.SbxResult.ValidationErrMessage;
                throw new ValidationException(processSBX.SbxResult.ValidationErrMessage);
                
            }
            else
            {
                processSBX.SbxResult.IsValidationSuccess = true;
                processSBX.SbxResult.IsActivationSuccess = true;
                processSBX.SbxResult.ErrMsg = processSBX.SbxResult.ValidationErrMessage;
            }

            processSBX.AsycChangTbDetailStatus = Environment.NewLine;
        }

        /// <summary>
        /// This is not an override, so it hides the base method. process() in this class calls this
        /// version, which adds the UTC real-time-clock setting after the base settings; a call
        /// through a ProcessorBase reference runs only the base version.
        /// </summary>
        protected void prepareVMSetting()
        {
            base.prepareVMSetting();
            ProcessingSBX.vBoxManage.SetRealTimeClockUTC(processSBX.TempVMName);
        }              

        protected void prepareScpOutputFile()
        {
            //parpare file location for scp to output local file name for portal
            var scp = new SCP(processSBX.TempVMName);
            // The SCP object built from the temp VM name supplies the output and debug file
            // locations the VM will use.
            oVM.ScpOutputFile = scp.SpecifiedOuputFileLocation;
            oVM.ScpDebugFile =scp.SpecifiedDebugFileLocation;
        }
           
        private void addSSHForwardingRule(int port)
        {

            // The VM must be powered off before its NAT rules change. This retries the stop up to
            // three times, 3 seconds apart, and fails with the start-VM error if the VM stays up.
            for (int i = 0; i < 3; i++)
            {
                ProcessingSBX.vBoxManage.StopVM(processSBX.TempVMName);
                if (oVM.isRunning() == false)
                    break;
                System.Threading.Thread.Sleep(3000);
            }

            if (oVM.isRunning() == true)
            {
                ProcessingSBX._log.Error(processSBX.TempVMName + " cannot power off");
                processSBX.SbxResult.ErrMsg = string.Format(Strings.UC_ProcessingSBX_StartVM_Error, processSBX.TempVMName);
                throw new ValidationException(string.Format(Strings.UC_ProcessingSBX_StartVM_Error, processSBX.TempVMName));
            }


            // Any existing forward is removed before the new one is added. The new rule maps the
            // chosen host port to SSHinfo.SSHPORT in the guest.
            removeSSHForwardingRule();

            ProcessingSBX.vBoxManage.AddNATForwardingRule(processSBX.TempVMName, port, SSHinfo.SSHPORT);
        }

        private void InsertCentosISOPath()
        {
            processSBX.AsycChangTbDetailStatus = Strings.UC_ProcessingSBX_Check_Installation_ISO;
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;

            //Check is the MD5 of the iso correct
            var osVersion = Results.getValidatedLinuxOSType(oVM.OSInfo).Value;
            var fileMd5 = Results.getMatchedISOMD5(osVersion).ToUpper();

            if (fileMd5 == string.Empty)
            {
                ProcessingSBX._log.Debug("The MD5 of the ISO is not listed on the list. Will handle the validation in Linux validation plugin.");
            }
            else
            {
                using (var md5 = MD5.Create())
                {
                    // The ISO is read through a 1,200,000-byte buffer. The uppercased Base64
                    // digest is compared with the uppercased listed value, and a mismatch sets
                    // ErrMsg and throws a plain Exception whose message process() matches on.
                    using (var stream = new BufferedStream(File.OpenRead(processSBX.SbxResult.centosISOPath), 1200000))
                    {
                        var hash = Convert.ToBase64String(md5.ComputeHash(stream)).ToUpper();
                        if (hash != fileMd5)
                        {
                            processSBX.SbxResult.ErrMsg = Strings.UC_ProcessingSBX_Incorrect_installation_ISO_Error;
                            throw new Exception(Strings.UC_ProcessingSBX_Incorrect_installation_ISO_Error);
                        }
                    }
                }
            }

            processSBX.AsycChangTbDetailStatus = Strings.UC_ProcessingSBX_Install_Missing_Packages_From_ISO;
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;
            // The installation ISO is inserted only after the check passes or is skipped.
            insertISO(processSBX.SbxResult.centosISOPath);
        }

        public static UserInputStorageSSHInfo askUserIPandPort()
        {
            UserInputStorageSSHInfo userInput = null;
            // Dispatcher.Invoke runs the dialog synchronously on the UI thread and returns only
            // after it closes. The closure captures the input only when the dialog returns true.
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                PromptSSHInput d = new PromptSSHInput();
                d.Owner = Application.Current.MainWindow;

                if (d.ShowDialog() == true)
                {
                    userInput = d.userInput;
                }
            }));

            // A cancelled dialog leaves userInput null, so the bridged path stops here with an
            // exception.
            if (userInput == null)
            {
                ProcessingSBX._log.Error("The user does not input a valid ip address and port number");
                throw new Exception("The user does not input a valid ip address and port number");
            }

            return userInput;
        }

        public void removeSSHForwardingRule()
        {
            // The rule is removed only when the VM reports an existing SSH port forward, so
            // calling this with none in place does nothing.
            if (oVM.hasVAIPTSSHPortForward == true)
                ProcessingSBX.vBoxManage.RemoveNATForwardingRule(processSBX.TempVMName);
        }

        /// <summary>
        /// try different ways to connect or skip.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private bool tryConnectVM(string host, Int32 port)
        {
            // Boots the VM if needed, waits 5 seconds, then makes a single SSH attempt. The VM is
            // stopped afterwards whatever the result, so the caller can change NAT rules or move
            // on.
            var ret = false;

            if (!oVM.isRunning())
            {
                startVMwithMessage();
                System.Threading.Thread.Sleep(5000);
            }

            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_ConnectVM;
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;

            if (SSH.tryConnect(host, port))
                ret = true;

            if (oVM.isRunning())
                oVM.stop("");


            return ret;
        }

        /// <summary>
        /// provide a way to connect to VM
        /// </summary>
        protected override void prepareVMSettingNetwork()
        {
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;
            //add the ability to use previously successful ip and port
            if (processSBX.SbxResult.SSHip != "")
            {
                if (!oVM.isRunning())
                {
                    oVM.start("");
                    System.Threading.Thread.Sleep(5000);
                }

                //if it can connect to the ssh server, change the ssh info.
                if (SSH.tryConnect(processSBX.SbxResult.SSHip, processSBX.SbxResult.SSHport))
                {
                    SSHinfo.host = processSBX.SbxResult.SSHip;
                    SSHinfo.port = processSBX.SbxResult.SSHport;
                    ProcessingSBX._log.Debug(string.Format("Used last success ip: {0} and port: {1}", SSHinfo.host, SSHinfo.port));
                    return;
                }
                else
                {
                    ProcessingSBX._log.Debug("Failed to connecto to the VM using last success ip and port; prompt the SSH Access window again.");
                }
            }

            processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_CheckNetworkType;
            processSBX.AsycChangTbDetailStatus = Environment.NewLine;

            if (oVM.networkType == NETWROKTYPE.NAT)
            {
                var count = 0;
                // Candidate ports that already have a host forward are skipped. count rises in
                // finally after every port actually tried, whether it succeeded, failed or threw.
                // After three tried ports the next untried candidate triggers the exception, and
                // running out of ports ends at the throw after the loop.
                foreach (var port in SSHinfo.availablePorts)
                {
                    if (count >= 3)
                    {
                        ProcessingSBX._log.Error(string.Format("Had tried maximum times({0}) to connect to VM in NAT Mode.", 3));
                        throw new ValidationException(Strings.Error_Prepare_Cannot_Connect_NAT_Network);
                    }

                    if (!oVM.hasHostForwardPort(port))
                    {

                        try
                        {
                            addSSHForwardingRule(port);
                            if (tryConnectVM(SSHinfo.LOCALHOST, port))
                            {
                                // The chained assignment stores the working address in both
                                // SSHinfo and SbxResult, so the reuse path above can find it on a
                                // later run.
                                SSHinfo.host = processSBX.SbxResult.SSHip = SSHinfo.LOCALHOST;
                                SSHinfo.port = processSBX.SbxResult.SSHport = port;

                                ProcessingSBX._log.Debug("NAT Mode Connection Success");
                                return;
                            }
                            else
                            {
                                // The failed port's rule is removed so the next candidate starts
                                // without a stale forward.
                                removeSSHForwardingRule();
                                ProcessingSBX._log.Debug("NAT Mode Connection Fail");
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            ProcessingSBX._log.Error("Errors happened when try to connect to VM in NAT mode: " + ex.Message);
                            removeSSHForwardingRule();
                            continue;
                        }
                        finally
                        {
                            count++;
                        }
                    }
                }
                throw new ValidationException(Strings.Error_Prepare_Cannot_Connect_NAT_Network);
            }
            else if (oVM.networkType == NETWROKTYPE.BRIDGED)
            {
                // The VM is booted before the prompt so the guest is up while the user supplies
                // its address. A failed connection throws a plain Exception, and a successful one
                // stops the VM afterwards.
                if (!oVM.isRunning())
                {
                    startVMwithMessage();
                    System.Threading.Thread.Sleep(5000);
                }

                var userInput = askUserIPandPort();

                processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_ConnectVM;
                processSBX.AsycChangTbDetailStatus = Environment.NewLine;

                if (SSH.tryConnect(userInput.ip, userInput.port))
                {
                    SSHinfo.host = processSBX.SbxResult.SSHip = userInput.ip;
                    SSHinfo.port = processSBX.SbxResult.SSHport = userInput.port;
                    ProcessingSBX._log.Debug("Bridge Mode Connection Success");
                }
                else
                {
                    ProcessingSBX._log.Error(string.Format("Bridge Mode: Cannot connect to VM with user input ip({0}) and port({1})", userInput.ip, userInput.port));
                    throw new Exception(string.Format("Bridge Mode: Cannot connect to VM with user input ip({0}) and port({1})", userInput.ip, userInput.port));
                }

                if (oVM.isRunning())
                    oVM.stop("");
            }
            else
            {
                // Network types other than NAT and bridged are not supported for Linux.
                ProcessingSBX._log.Error(Strings.Error_Prepare_Not_Supported_Linux_Network_Type);
                throw new ValidationException(Strings.Error_Prepare_Not_Supported_Linux_Network_Type);
            }

        }

        protected override void initializeVM()
        {
            // VM_Init receives the expected Linux VM settings.
            oVM.VM_Init(VBoxSettings.ExpectLinuxVMSettings);
        }


        public override void process()
        {
            try
            {

                oVM.VaiptVersion = App.Version;
                prepareScpOutputFile();
                processSBX.nextStage();
                assignHardwareUUID();

                estimateOVASize();
                // This resolves to ProcessorLinux.prepareVMSetting, so the UTC clock is set after
                // the base settings and SSH detection.
                prepareVMSetting();
                // SSH gets the shared processing object before any in-guest check uses SSH.
                SSH.processSBX = processSBX;

                startVMwithMessage();
                // The validation ISO is inserted after the VM starts.
                insertISO(Plugin.ValidationLinuxISOFile);

                processSBX.AsycChangTbDetailStatus = Strings.Prepare_Sbx_CheckSystemSettingsAndPackages;
                processSBX.AsycChangTbDetailStatus = Environment.NewLine;

                // On a retry with an installation ISO path set, InsertCentosISOPath is passed as
                // the callback for VM_SysChk to invoke during the system check.
                if(processSBX.CurrentAction== PrepareAction.RETRY && string.IsNullOrEmpty(processSBX.SbxResult.centosISOPath) == false)
                {
                   validateVMInnerInfo(InsertCentosISOPath);
                }
                else
                {
                    validateVMInnerInfo();
                }
                      
                deAttachISO();

                // SSHD is recorded as on only once the in-guest check and ISO detach have passed.
                processSBX.SbxResult.SSHD.Value = "on";
                processSBX.SbxResult.SSHD.CheckedResult = true;

                validateVM();

                // The VM is stopped before the SSH forward is removed, then anti-evasion runs
                // last.
                if (oVM.isRunning())
                    oVM.stop("");

                removeSSHForwardingRule();
                doAntiEvasion();
            }
            catch (SocketException)
            {
                // Any socket failure marks SSHD as off and counts against the VM settings check
                // before raising the network error.
                processSBX.SbxResult.SSHD.Value = "off";
                processSBX.SbxResult.SSHD.CheckedResult = false;
                processSBX.currentValidation = processSBX.SbxResult.VMsettings;
                throw new ValidationException(Strings.UC_ProcessingSBX_Unknown_Network_Connection_Error);
            }
            catch (Exception ex)
            {
                // The ISO-mismatch exception is recognised by its message text, and ErrMsg is set
                // again to that message before rethrowing.
                if(ex.Message== Strings.UC_ProcessingSBX_Incorrect_installation_ISO_Error)
                {
                    processSBX.SbxResult.ErrMsg = Strings.UC_ProcessingSBX_Incorrect_installation_ISO_Error;
                }
                throw ex;
            }

        }
        #endregion
    }
}
