/*
 * Runs the preparation of a VirtualBox VM on background threads while pacing a progress bar by
 * stage. ProcessSBX starts an outer worker. Its worker_DoWork launches an inner worker for
 * processingSBX_DoWork, which handles import, clone or retry, detects the OS and then runs a
 * Windows or Linux processor. Meanwhile the outer worker steps the bar through percentage bands
 * taken from stageExpectTimes, waiting up to the stage's stageInterval on each percent. The band
 * moves only when nextStage or prevStage is called, and staying past a band's end while work
 * continues is handled as a timeout. Both threads write into the static ProcessingResult.SbxResult
 * and into the detail textbox through its dispatcher, and completion raises SBXComplete or
 * SBXCancelComplete.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Libs.virtualbox.VMExcepstion;
using SbxWizard.Libs.sandbox;
using log4net;
using System.IO;
using SbxWizard.View.ResultInfo;
using SbxWizard.Libs.interfaces;
using System.ComponentModel;
using SbxWizard.Libs.virtualbox.VBoxExcepstion;
using SbxWizard.Resources;
using System.Globalization;
using System.Reflection;

namespace SbxWizard.View.PrepareSBX
{
    /// <summary>
    /// Interaction logic for ProcessingSBX.xaml
    /// </summary>
    public partial class ProcessingSBX : UserControl, ISpecifyVM
    {
        /// <summary>
        /// Stage values double as indexes into stageInterval and stageExpectTimes; Init is index 0,
        /// and at Last both deadline properties report 100.
        /// </summary>
        private enum Stage { Init, Import, Validation, Antievasion, Activation, Last }
        /// <summary>
        /// Starts at Import, and stageInit puts it back there before each progress run.
        /// </summary>
        private int processingStage = (int)Stage.Import;
        private int sleepTime = 2000;
        /// <summary>
        /// Per-stage wait budget in milliseconds, indexed by Stage. Dividing by sleepTime gives
        /// SplitTimes: Import is 48000 / 2000 = 24 waits of 2 s, and Activation is 63000 / 2000 =
        /// 31 by integer division.
        /// </summary>
        private int[] stageInterval = { 0, 48000, 60000, 12000, 63000 };
        private int[] stageExpectTimes = { 0, 49, 79, 89, 99 };    // the value should be sorted from small to large
        public static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Last text passed to AsycChangTbDetailStatus. An identical follow-up is neither logged
        /// nor appended, and null means nothing has been written since the last reset.
        /// </summary>
        private string lastAsycChangTbDetailStatus = null;
        /// <summary>
        /// Snapshot that doAntievasion takes before hardening a Windows guest; skip_activationchk
        /// removes it and reset_antievasion restores it first.
        /// </summary>
        private const String ANTIEVATION_SNP_NAME = "vaipthwchanged";
        private int splitTimes = 0;
        /// <summary>
        /// Outer worker that drives the progress bar; Cancel_All cancels it and
        /// tbDetailStatus_TextChanged reads its CancellationPending.
        /// </summary>
        public BackgroundWorker mWorker;

        /// <summary>
        /// Shared by every instance and used by processingSBX_DoWork; shutdown_vbox builds a
        /// separate instance of its own.
        /// </summary>
        public static VBoxManage vBoxManage = new VBoxManage(VboxDetection.VBoxInstallationPath);

        #region events and properties

        public event RoutedEventHandler SBXComplete;
        public event RoutedEventHandler SBXCancelComplete;
        public event SBXProgressEventHandler SBXVMShutdownEventHanlder;
        /// <summary>
        /// Reads the static shared result, so it reflects whichever run last replaced
        /// ProcessingResult.SbxResult.
        /// </summary>
        public bool IsSuccess
        {
            get
            {
                return ProcessingResult.SbxResult.IsSuccess;
            }
        }

        public int SleepTime
        {
            get { return sleepTime; }
        }

        /// <summary>
        /// Number of SleepTime waits the progress loop may spend on one percent of the current
        /// band; it is recomputed on each stage change or Interval assignment.
        /// </summary>
        public int SplitTimes
        {
            get
            {
                return splitTimes;
            }
        }

        /// <summary>
        /// Setting this rewrites the current stage's entry in this instance's stageInterval and
        /// recomputes SplitTimes at once, e.g. 30000 at Import gives 15 waits.
        /// </summary>
        public int Interval
        {
            get { return stageInterval[processingStage]; }
            set
            {
                stageInterval[processingStage] = value;
                splitTimes = stageInterval[processingStage] / sleepTime;
            }
        }

        /// <summary>
        /// Upper percent of the current band: stageExpectTimes at the stage index, 0 for a negative
        /// stage and 100 at Last or beyond, e.g. Validation gives 79.
        /// </summary>
        public int CurrentProcessingDeadline
        {
            get
            {
                if (processingStage < (int)Stage.Init)
                    return 0;
                if (processingStage >= (int)Stage.Last)
                    return 100;
                return stageExpectTimes[processingStage];
            }
        }

        /// <summary>
        /// Lower percent of the current band, taken from the previous stage's expected time, so
        /// Import spans 0..49 and Validation 49..79; Init or below gives 0 and Last gives 100.
        /// </summary>
        public int LastProcessingDeadline
        {
            get
            {
                if (processingStage <= (int)Stage.Init)
                    return 0;
                if (processingStage >= (int)Stage.Last)
                    return 100;
                return stageExpectTimes[processingStage - 1];
            }
        }

        public string CompletedTime
        {
            get
            {
                return SbxWizard.View.ResultInfo.ProcessingResult.SbxResult.Completed.Value;
            }

            set
            {
                SbxWizard.View.ResultInfo.ProcessingResult.SbxResult.Completed.Value = value;
            }
        }

        /// <summary>
        /// Holds a VM whose activation check failed, so a later dettachVM(null) can still shut it
        /// down and detach its serial port; dettachVM clears it.
        /// </summary>
        private VM tempOVM = null;
        private VM TempOVM { get { return tempOVM; } set { tempOVM = value; } }

        #endregion

        #region properties of ISpecifyVM interface
        /// <summary>
        /// These four read shared application resources by key, falling back to NOTHING, false, an
        /// empty string and false when a key is absent.
        /// </summary>
        public PrepareAction CurrentAction { get { if (Application.Current.Resources.Contains("CurrentAction")) return (PrepareAction)Application.Current.Resources["CurrentAction"]; else return PrepareAction.NOTHING; } }
        public bool NeedClone { get { if (Application.Current.Resources.Contains("NeedClone")) return (bool)Application.Current.Resources["NeedClone"]; else return false; } }
        public string TargetVM { get { if (Application.Current.Resources.Contains("TargetVM")) return (string)Application.Current.Resources["TargetVM"]; else return string.Empty; } }
        public bool EanbleAntiEvasion { get { if (Application.Current.Resources.Contains("EanbleAntiEvasion")) return (bool)Application.Current.Resources["EanbleAntiEvasion"]; else return false; } }
        #endregion

        public string AsycChangTbDetailStatus
        {
            get
            {
                return this.tbDetailStatus.Text;
            }
            // Called from worker threads, so every textbox change goes synchronously through the
            // textbox dispatcher. Logging skips newlines, null, empty text and the "..."
            // heartbeat, and logs only values that differ from the last one.
            set
            {
                if (lastAsycChangTbDetailStatus != value && value != Environment.NewLine)
                {
                    if (!(value == null || value == "" || value == "..."))
                    {
                        _log.Info("[Preparing] "+value);   
                    }
                }
                // Appending also needs a change from the last value, and a newline is dropped
                // while the last value is null, so the box never starts with a blank line after a
                // reset. Example: "A", NewLine, NewLine appends "A" and one newline, because the
                // second newline equals the last value.
                if (lastAsycChangTbDetailStatus != value && (value != Environment.NewLine || lastAsycChangTbDetailStatus != null))
                {
                    this.tbDetailStatus.Dispatcher.Invoke((Action)(() =>
                    {
                        this.tbDetailStatus.AppendText(value);
                    }), new object[] { });
                    // The caret is moved to the end and the box scrolled, so the newest line stays
                    // visible.
                    this.tbDetailStatus.Dispatcher.Invoke((Action)(() => this.tbDetailStatus.SelectionStart = this.tbDetailStatus.Text.Length), new object[] { });
                    this.tbDetailStatus.Dispatcher.Invoke((Action)(() => this.tbDetailStatus.ScrollToEnd()), new object[] { });
                }
                lastAsycChangTbDetailStatus = value;
            }
        }

        public string AsycChanglbStatus
        {
            get
            {
                return this.lbstatus.Content.ToString();
            }

            set
            {
                // Marshals the label update onto the label's dispatcher, so both pb_ValueChanged
                // and worker threads can set it.
                this.lbstatus.Dispatcher.Invoke((Action)(() =>
                {
                    this.lbstatus.Content = value;
                }), new object[] { });
            }
        }


        /// <summary>
        /// Moves to the next band and recomputes SplitTimes. The progress loop re-reads the
        /// deadlines on every check, so going from Import to Validation ends the current wait and
        /// fast-forwards the bar to 49, then allows 30 waits per percent up to 79.
        /// </summary>
        public void nextStage()
        {
            this.processingStage++;
            splitTimes = stageInterval[processingStage] / sleepTime;
        }

        /// <summary>
        /// Steps back one band, recomputing SplitTimes from that stage's interval.
        /// </summary>
        public void prevStage()
        {
            this.processingStage--;
            splitTimes = stageInterval[processingStage] / sleepTime;
        }

        //call me manually before any sleep function
        public void stageInit()
        {
            // Resets to Import rather than Init, so the first band is 0..49 with 24 waits per
            // percent.
            processingStage = (int)Stage.Import;
            splitTimes = stageInterval[processingStage] / sleepTime;
        }

        public Results SbxResult
        {
            get
            {
                return ProcessingResult.SbxResult;
            }
        }

        public string SourceVMName
        {
            get { return SbxResult.SourceVMName.Value; }
            set { SbxResult.SourceVMName.Value = value; }
        }

        public string SourceOVAName
        {
            get { return SbxResult.SourceOVAName._value; }
            set { SbxResult.SourceOVAName.Value = value; }
        }
        /// <summary>
        /// Validation that the running step is checking; a ValidationException caught in
        /// processingSBX_DoWork marks it failed with the exception message and clears it.
        /// </summary>
        public Results.Validation currentValidation { get; set; }

        public string TempVMName
        {
            get { return SbxResult.TempVMName.Value; }
            set { SbxResult.TempVMName.Value = value; }
        }
        #region methods all_mode

        public ProcessingSBX()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets the bar and detail text, then starts the outer worker with progress reporting and
        /// cancellation enabled; the preparation itself runs in a second worker that worker_DoWork
        /// starts.
        /// </summary>
        public void ProcessSBX()
        {
            pb.Value = 0;
            tbDetailStatus.Text = string.Empty;
            mWorker = new BackgroundWorker();
            mWorker.DoWork += new DoWorkEventHandler(worker_DoWork);
            mWorker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            mWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            mWorker.WorkerReportsProgress = true;
            mWorker.WorkerSupportsCancellation = true;
            mWorker.RunWorkerAsync();
        }

        private void processingSBX_DoWork(object sender, DoWorkEventArgs e)
        {
            // Fixes this worker thread's UI culture to en-US, so resource strings looked up here,
            // including the ones logged through AsycChangTbDetailStatus, resolve to the English
            // set.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            currentValidation = null;
            try
            {
                try
                {
                    // Registers this control in the static ProcessorBase.processSBX before any
                    // import, clone or processor step runs.
                    ProcessorBase.processSBX = this;

                    if (CurrentAction == PrepareAction.IMPORT)
                    {
                        // Import and clone start with a new shared result; retry keeps the
                        // previous one, so its TempVMName and earlier findings stay available.
                        ProcessingResult.SbxResult = new Results();
                        SbxResult.CurrentAction = CurrentAction;
                        ProcessorBase.importOVA(TargetVM);
                    }
                    else if (CurrentAction == PrepareAction.CLONE)
                    {
                        ProcessingResult.SbxResult = new Results();
                        SbxResult.CurrentAction = CurrentAction;
                        ProcessorBase.cloneOVA(TargetVM, NeedClone);
                    }
                    else if (CurrentAction == PrepareAction.RETRY)
                    {
                        _log.Info("Start to retry the validate...");
                        // Retry resets the success flag, shuts the temp VM down, detaches its
                        // serial port and clears the last status so the same lines may be appended
                        // again.
                        SbxResult.IsSuccess = false;

                        //stop vm if running
                        vBoxManage.GracefulShutdown(TempVMName);
                        vBoxManage.DetachSerialPort(TempVMName); // needn't detach the activation cd-rom while retrying.
                        lastAsycChangTbDetailStatus = null;
                    }
                }
                catch (Exception)
                {
                    // Any failure while importing, cloning or preparing a retry is recorded as a
                    // VM setting error before it is rethrown to the outer catch blocks.
                    SbxResult.IsPrepareActionFinish = false;
                    SbxResult.IsVMSettingError = true;
                    SbxResult.ErrMsg = Strings.Error_Validation_Invalidated_VM;
                    throw;
                }

                // The temp VM must be registered with VirtualBox by now; otherwise the run fails
                // with vmNotFound and a FileNotFoundException, whose message
                // mWorker_sbx_RunWorkerCompleted stores as the error.
                if (!vBoxManage.ListVMs.Contains(TempVMName))
                {
                    SbxResult.MulitPartErrorType = Results.MultiPartErrorReason.vmNotFound;
                    throw new FileNotFoundException(String.Format(Strings.Error_VM_NotFound, TempVMName));
                }

                ProcessorBase processor = null;
                VM guestVM = null;
                // ShowVMInfo loads DicVMInfo, which retrieveOSType reads, so these two calls must
                // stay in this order.
                vBoxManage.ShowVMInfo(TempVMName);
                String VMOSType = VM.retrieveOSType(vBoxManage.DicVMInfo);
                AsycChangTbDetailStatus = Strings.Prepare_Sbx_CheckVMType;
                AsycChangTbDetailStatus = Environment.NewLine;

                // Chooses the guest wrapper and processor from the OS type, either Windows or a
                // supported Linux distribution; the other cases record the OS value and message in
                // SbxResult and stop with a ValidationException.
                if (WindowsVM.recognize(VMOSType))
                {
                    guestVM = new WindowsVM(vBoxManage, TempVMName);

                    processor = new ProcessorWindows(guestVM);
                    SbxResult.osCategory = Results.OSCategory.Windows;
                    // A Skip retry keeps the OS that its activation run read.
                    if (!SbxResult.IsSkipActivation)
                        SbxResult.OSType = new Results.Validation(Strings.Report_SW_Windows, Results.Category.OS, Results.Severity.SERIOUS);
                }
                else if (LinuxVM.recognize(VMOSType))
                {
                    SbxResult.osCategory = Results.OSCategory.Linux;
                    SbxResult.OSType = new Results.OSTypeValidation("Linux", Results.Category.OS, Results.Severity.SERIOUS);
                    // find out specify linux distro
                    if (LinuxVM.support(VMOSType))
                    {
                        guestVM = new LinuxVM(vBoxManage, TempVMName);
                        processor = new ProcessorLinux(guestVM);
                    }
                    else
                    {
                        SbxResult.osCategory = Results.OSCategory.Linux;
                        SbxResult.OSType = new Results.OSTypeValidation("OS", Results.Category.OS, Results.Severity.SERIOUS);
                        SbxResult.OSType.Value = VMOSType;
                        SbxResult.OSType.Msg = Strings.UC_ProcessingSBX_Unsupported_Linux_Distribution;
                        throw new ValidationException(Strings.UC_ProcessingSBX_Unsupported_Linux_Distribution);
                    }
                }
                else
                {
                    // An unrecognized OS type is also filed under the Linux category, so the
                    // Windows-only network removal in the finally block does not run for it.
                    SbxResult.osCategory = Results.OSCategory.Linux;
                    SbxResult.OSType = new Results.OSTypeValidation("OS", Results.Category.OS, Results.Severity.SERIOUS);
                    SbxResult.OSType.Value = VMOSType;
                    SbxResult.OSType.Msg = Strings.Error_Prepare_Not_Supported_VBox_VM_Type;
                    throw new ValidationException(Strings.Error_Prepare_Not_Supported_VBox_VM_Type);
                }

                // Runs the chosen processor; processor is set in every branch that does not throw.
                processor.process();
            }
            catch (ValidationException ex)
            {
                // Marks the validation in progress as failed with the exception text and then
                // rethrows, so mWorker_sbx_RunWorkerCompleted logs the VM as invalidated.
                if (currentValidation != null)
                {
                    currentValidation.CheckedResult = false;
                    currentValidation.Value = ex.Message;
                    currentValidation = null;
                }
                _log.Error(ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                if (ex is VBoxManageException || ex is VBoxCancelException)
                {
                    // A cancel (the VBoxCancelException itself, or a VBox failure while IsCancel is
                    // still set) returns instead of rethrowing, so the inner worker completes as
                    // cancelled, not as a success.
                    if (ex is VBoxCancelException || VBoxAPI.IsCancel)
                    {
                        _log.Info("Cancel the current job:" + ex.Message);
                        VBoxAPI.IsCancel = false;
                        // Only a VM this run created by cloning or importing is stopped and
                        // deleted; a retry, or a run that used the VM in place, keeps it.
                        if (NeedClone || CurrentAction == PrepareAction.IMPORT)
                        {
                            if (vBoxManage.ListVMs.Contains(TempVMName))
                            {
                                _log.Info("Start to delete the temp vm:" + TempVMName);
                                vBoxManage.StopVM(TempVMName);
                                vBoxManage.DeleteVM(TempVMName);
                                _log.Info("End to delete the temp vm:" + TempVMName);
                            }
                        }
                        e.Cancel = true;
                        return;
                    }
                }
                // Every other error is logged with its stack trace and rethrown to the worker.
                _log.Error(ex.Message);
                _log.Error(ex.StackTrace);
                throw ex;
            }
            finally
            {
                // Runs on success, failure and cancel alike; for Windows guests it calls
                // removeVAIPTNetwork, and on a retry osCategory comes from the kept result.
                VM oCleanupVM = new VM(vBoxManage);
                if (SbxResult.osCategory == Results.OSCategory.Windows)
                {
                    oCleanupVM.removeVAIPTNetwork();
                }
            }
        }

        /// <summary>
        /// Always returns true; any failure surfaces as an exception from the VM or AnitEvasion
        /// calls.
        /// </summary>
        public bool doAntievasion(VM oVM)
        {
            _log.Info(string.Format("Start to do optimize hardware {0}", TempVMName));
            AsycChangTbDetailStatus = Strings.UC_ProcessingSBX_Optimize_HW;
            AsycChangTbDetailStatus = Environment.NewLine;
            // Windows guests are switched to NAT before the hardware profile is applied, and keep
            // the snapshot taken before hardening, which reset_antievasion restores.
            if (oVM is WindowsVM) { oVM.applyNATNetwork(); oVM.takeSnapshot(ANTIEVATION_SNP_NAME); }
            AnitEvasion oAntiplan = new AnitEvasion(oVM);
            oAntiplan.applyHWSpec();

            _log.Info(string.Format("End to optimize hardware {0}", TempVMName));
            return true;
        }

        /// <summary>
        /// Shuts the VM down if it is running, detaches the serial port and reports 80 and 98
        /// through SBXVMShutdownEventHanlder. Given null, it falls back to tempOVM, and it does
        /// nothing when that is null too.
        /// </summary>
        public void dettachVM(VM oVM)
        {
            if (oVM == null) // Retry after power off of VM.
            {
                if (tempOVM == null)
                    return;
                oVM = tempOVM;
            }
            _log.Info(string.Format("Start to detach serial port {0} ...", oVM.VMName));
            try
            {
                if (oVM.isRunning())
                {
                    oVM.oVBoxManage.GracefulShutdown(oVM.VMName);
                    this.SBXVMShutdownEventHanlder(this, new ProgressArgs(80, "[done] Shutdown"));
                }
                oVM.oVBoxManage.DetachSerialPort(oVM.VMName);//dettach the health-check from serial port
                this.SBXVMShutdownEventHanlder(this, new ProgressArgs(98, "[done] Detach"));
            }
            catch (Exception e)
            {
                // Failures are only logged as warnings, and tempOVM is cleared whether or not the
                // steps succeeded.
                _log.Warn(e.Message);
            }
            _log.Info(string.Format("End to detach serial port {0}", oVM.VMName));
            tempOVM = null;
        }

        /// <summary>
        /// Attaches the serial port, powers the VM on, runs the activation check with
        /// Plugin.ActivationISOFile, detaches the ISO and records the outcome in SbxResult.
        /// </summary>
        public void do_activation(VM oVM)
        {
            AsycChangTbDetailStatus = Strings.Prepare_Sbx_AttachSerialPort;
            oVM.AttachSerialPort();
            AsycChangTbDetailStatus = Environment.NewLine;

            AsycChangTbDetailStatus = Strings.Prepare_Sbx_PowerUpVM;
            // Makes up to three start attempts, each followed by a 3 s pause while the VM is still
            // not running, so a VM that never starts costs three attempts and 9 s before the error
            // below.
            for (int tries = 0; tries < 3; tries++)
            {
                oVM.start("");
                if (oVM.isRunning()) //Note: In the previous step we use VBox tools to create new VM, which will take more times to start. So we try again with more mercy
                {
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(3000);
                }
            }
            if (!oVM.isRunning())
            {
                _log.Error(oVM.VMName + " cannot power on");
                SbxResult.ErrMsg = string.Format(Strings.UC_ProcessingSBX_StartVM_Error, oVM.VMName);
                throw new ValidationException(string.Format(Strings.UC_ProcessingSBX_StartVM_Error, oVM.VMName));
            }

            AsycChangTbDetailStatus = Environment.NewLine;
            AsycChangTbDetailStatus = Strings.UC_ProcessingSBX_Check_Product_Status;
            oVM.ISOFile = Plugin.ActivationISOFile;
            try
            {
                oVM.VM_ActChk(480); // limit to 8 mins
            }
            catch (Exception)
            {
                // Records a specific message before rethrowing; for error types it does not handle
                // specially, mWorker_sbx_RunWorkerCompleted keeps an ErrMsg that is already set.
                SbxResult.ErrMsg = Strings.UC_ProcessingSBX_AutoPlay_Error;
                throw;
            }

            AsycChangTbDetailStatus = Environment.NewLine;
            AsycChangTbDetailStatus = Strings.Prepare_Sbx_DetachISO;
            // Info is refreshed before the ISO is detached, and the output is re-read afterwards
            // so CheckSandboxActivation sees the latest VM output.
            oVM.refreshInfo();
            oVM.dettachISO();
            oVM.refreshVMOutput();

            AsycChangTbDetailStatus = Environment.NewLine;
            // On success the VM is detached now; on failure it stays in tempOVM with its serial
            // port attached, for a later dettachVM(null).
            if (SbxResult.CheckSandboxActivation(oVM))
            {
                SbxResult.IsActivationSuccess = true;
                dettachVM(oVM);
            }
            else
            {
                tempOVM = oVM;
            }
        }

        public void skip_activationchk(VM oVM)
        {
            // Records the skipped check from fresh VM output and drops the snapshot doAntievasion
            // took, keeping the hardened hardware.
            oVM.refreshVMOutput();
            SbxResult.SkipSandboxActionCheck(oVM);
            oVM.removeSnapshot(ANTIEVATION_SNP_NAME);
        }

        public void reset_antievasion(VM oVM)
        {
            // Restores the pre-hardening snapshot first, then resets the hardware spec, removes
            // the snapshot and records the reset; removing it earlier would leave nothing to
            // restore.
            oVM.restoreSnapshot(ANTIEVATION_SNP_NAME);
            AnitEvasion oAntiplan = new AnitEvasion(oVM);
            oAntiplan.resetHWSpec();
            oVM.removeSnapshot(ANTIEVATION_SNP_NAME);
            SbxResult.ResetAntiEvation(oVM);
        }

        private void pb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Runs on every bar change and shows the new percentage in the status label.
            AsycChanglbStatus = string.Format(Strings.Prepare_Sbx_Progress_Complete, this.pb.Value);
        }

        private void mWorker_sbx_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Stamps the completion time as yyyy-MM-dd HH:mm:ss on every outcome.
            CompletedTime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", System.DateTime.Now);

            // Cancel is checked first, then the known error types in turn; success is recorded
            // only when the worker ended with neither a cancel nor an error.
            if (e.Cancelled)
            {
                _log.Info(String.Format("Processing sandbox was canceled in [{0}].", TargetVM));
                SbxResult.ErrMsg = Strings.VAIPT_Process_Cancle;
            }
            else if (e.Error is ValidationException)
            {
                _log.Info(String.Format("{0} is invalidated", TargetVM));
                _log.Info(e.Error.Message);
            }
            else if (e.Error is VBoxManageException)
            {
                _log.Error(String.Format("Processing sandbox was failed"));
                _log.Error(e.Error.Message);
                SbxResult.MulitPartErrorType = Results.MultiPartErrorReason.vboxError;
                SbxResult.ErrMsg = Strings.Vbox_Error_FindSupport;
            }
            else if (e.Error is FileNotFoundException)
            {
                _log.Error(e.Error.Message);
                SbxResult.ErrMsg = e.Error.Message;
            }
            else if (e.Error != null)
            {
                _log.Error(e.Error.Message);
                // Keeps an ErrMsg already set by the failing step, such as the start or autoplay
                // error, and falls back to the generic message only when none was set.
                if (SbxResult.ErrMsg == null)
                    SbxResult.ErrMsg = Strings.Unexpect_Error_FindSupport;
                SbxResult.MulitPartErrorType = Results.MultiPartErrorReason.unexpect;
            }
            else
            {
                SbxResult.IsSuccess = true;
            }
            _log.Info("Finish Sandbox validation task");
        }



        private void mWorker_sbx_ProgressChanged(object sender, PropertyChangedEventArgs e)
        {
            AsycChangTbDetailStatus = e.PropertyName;
        }

        /// <summary>
        /// Shutdown the VBox VM and remove it
        /// </summary>
        private void shutdown_vbox()
        {
            _log.Info("Start to shutdown VBox");

            // Nothing to do when no temp VM name was recorded, for example after a failed import,
            // or when VirtualBox no longer lists the VM.
            if (SbxResult.TempVMName.HasNoValue)
            {
                _log.Info("No need to shutdown VM since the SbxResult TempVMName is empty it is possible unsuccessfully to import ova file. ");
                return;
            }

            VBoxManage vBoxManage = new VBoxManage(VboxDetection.VBoxInstallationPath);
            if (!vBoxManage.ListVMs.Contains(TempVMName))
                return;


            vBoxManage.GracefulShutdown(TempVMName);
            vBoxManage.DetachSerialPort(TempVMName);
            // Setting IsCancel before Terminal makes a VBox failure that the inner worker then
            // hits count as a cancel in processingSBX_DoWork, so it returns instead of rethrowing.
            VBoxAPI.IsCancel = true;
            VBoxAPI.Terminal();
        }
        #endregion

        #region event

        //background worker for processing SBX
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The inner worker does the preparation, and this thread only paces the bar and
            // watches for cancel and timeout; the using block disposes the inner worker once the
            // loop ends.
            using (BackgroundWorker worker_sbx = new BackgroundWorker())
            {
                worker_sbx.DoWork += new DoWorkEventHandler(processingSBX_DoWork);
                worker_sbx.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mWorker_sbx_RunWorkerCompleted);
                worker_sbx.WorkerSupportsCancellation = true;
                worker_sbx.RunWorkerAsync();
                // Called after the inner worker starts, placing the bar in the Import band.
                stageInit();
                //show progress bar
                for (int counter = 0; counter <= 100; counter++)
                {
                    #region Progressing
                    mWorker.ReportProgress(counter);

                    // Percents below the band's start pass at 50 ms each, which catches the bar up
                    // quickly after a stage change.
                    if (counter < LastProcessingDeadline)
                    {
                        Thread.Sleep(50);
                    }
                    else
                    {
                        //Update detail status
                        for (int i = 0; i < SplitTimes; i++)
                        {
                            // Cancellation is checked here, once before each SleepTime wait inside
                            // the band.
                            if (mWorker.CancellationPending)
                            {
                                // Marks the outer worker cancelled so worker_RunWorkerCompleted
                                // raises SBXCancelComplete. The VM is then shut down and the inner
                                // worker is waited for in 2 s steps; "..." shows only once because
                                // repeated values are not appended.
                                e.Cancel = true;
                                AsycChangTbDetailStatus = Environment.NewLine;
                                AsycChangTbDetailStatus = Strings.Button_Cancel_Preparation;
                                //to shutdown sbx vm
                                shutdown_vbox();
                                VBoxAPI.Terminal();
                                worker_sbx.CancelAsync();
                                while (worker_sbx.IsBusy)
                                {
                                    Thread.Sleep(2000);
                                    AsycChangTbDetailStatus = "...";
                                }
                                return;
                            }

                            // Waits only while the inner worker is busy and the counter lies in
                            // (LastProcessingDeadline, CurrentProcessingDeadline]. A stage change,
                            // completion or leaving the band breaks out, e.g. at Import, counter 1
                            // may wait 24 × 2 s before moving on to 2.
                            if (worker_sbx.IsBusy && counter <= CurrentProcessingDeadline && counter > LastProcessingDeadline)
                            {
                                Thread.Sleep(SleepTime);
                            }
                            else
                            {
                                break;
                            }
                        }
                        
                    }

                    // Once the inner worker has finished, the loop ends and the bar jumps straight
                    // to 100 below.
                    if (!worker_sbx.IsBusy)
                    {
                        break;
                    }

                    // Moving past the current stage's deadline while work continues counts as a
                    // timeout. The VM is shut down, the preparation worker is waited for, and the
                    // run reports the timeout message.
                    if ((counter > CurrentProcessingDeadline) && worker_sbx.IsBusy)
                    {
                        string msgOutOfTime = Strings.UC_ProcessingSBX_Timeout_Error;
                        _log.Error(msgOutOfTime);
                        worker_sbx.CancelAsync(); // This step will trigger the terminal abortion flow by VBoxAPI.Terminal();
                        shutdown_vbox();
                        while (worker_sbx.IsBusy)
                        {
                            Thread.Sleep(2000);
                            AsycChangTbDetailStatus = "...";
                        }
                        // The timeout message is stored only after the inner worker has stopped.
                        SbxWizard.View.ResultInfo.ProcessingResult.SbxResult.ErrMsg = msgOutOfTime;
                        break; // skip % waiting on time-out
                    }
                    #endregion
                }

                // Reached after success, failure or timeout; a cancel returns before this line.
                mWorker.ReportProgress(100);
            }

        }

        //Background worker for UI
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The bar only moves forward, so a report below the current value is ignored.
            if (e.ProgressPercentage > pb.Value)
            {
                pb.Value = e.ProgressPercentage;
            }
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only a cancel through Cancel_All ends the outer worker as cancelled; errors and
            // timeouts still raise SBXComplete, with the outcome left in SbxResult.
            if (e.Cancelled)
            {
                if (SBXCancelComplete != null)
                    SBXCancelComplete(this, new RoutedEventArgs());
            }
            else
            {
                if (SBXComplete != null)
                {
                    _log.Debug("Notify result page to update the validation result");
                    SBXComplete(this, new RoutedEventArgs());
                }
            }

        }

        public void Cancel_All()
        {
            // Cancels only the outer worker; worker_DoWork then shuts the VM down and cancels the
            // inner worker itself.
            if (mWorker != null)
            {
                if (mWorker.IsBusy)
                {
                    _log.Info("Cancel the current preparation jobs");
                    mWorker.CancelAsync();
                }
            }
        }
        #endregion in this class

        #region Miscellaneous event

        private void tbDetailStatus_TextChanged(object sender, TextChangedEventArgs e)
        {
            // When the bar sits at exactly 99 while a cancel is pending, each text change sets
            // API.Terminal and clears VBoxAPI.IsCancel.
            if(pb.Value.Equals(99) && mWorker.CancellationPending)
            {
                SbxWizard.Libs.virtualbox.API.Terminal = true;
                VBoxAPI.IsCancel = false;
            }
            // Every text change is mirrored into SbxResult.DetailStatus.
            SbxResult.DetailStatus = this.tbDetailStatus.Text;
        }

        #endregion

    }
}
