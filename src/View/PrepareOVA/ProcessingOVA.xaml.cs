/*
 * Exports a VirtualBox VM to an OVA file in the background while a progress bar advances on an
 * estimated schedule. ProcessOVA starts an outer BackgroundWorker, and that worker starts an inner
 * worker that does the real export. Meanwhile the outer worker steps progress from 1 to 99 with
 * sleeps sized by WaitingTimes. It stops early when the inner worker ends or on cancellation, and
 * it treats running out of steps as a timeout. The inner worker shuts the VM down, exports it, can
 * wrap the result as a DDD image, and can delete the source VM. Results go to the shared
 * ProcessingResult.SbxResult, and OVAComplete or OVACancelComplete tell the host when the outer
 * worker ends.
 */
using log4net;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Libs.virtualbox.VBoxExcepstion;
using SbxWizard.Resources;
using SbxWizard.View.ResultInfo;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SbxWizard.View.PrepareOVA
{
    /// <summary>
    /// Interaction logic for ProcessingOVA.xaml
    /// </summary>
    public partial class ProcessingOVA : UserControl
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised when the outer worker completes, whether it succeeded, failed, timed out or was
        /// cancelled.
        /// </summary>
        public event RoutedEventHandler OVAComplete;
        /// <summary>
        /// Raised only on cancellation, and always before OVAComplete.
        /// </summary>
        public event RoutedEventHandler OVACancelComplete;
        /// <summary>
        /// Outer worker that drives the progress bar; Cancel_All signals it, and it passes
        /// cancellation on to the inner export worker.
        /// </summary>
        public BackgroundWorker mWorker;

        /// <summary>
        /// Every path and status property below reads and writes this shared
        /// ProcessingResult.SbxResult, so other views see the same values.
        /// </summary>
        public Results SbxResult
        {
            get
            {
                return ProcessingResult.SbxResult;
            }
        }

        /// <summary>
        /// Multiplier for the sleeps in worker_DoWork: ExportOVASize / 6, doubled for DDD images,
        /// never below 1. For example, a size of 30 gives 5, or 10 for a DDD image; a size of 4
        /// gives 0, which is raised to 1. Any exception also yields 1.
        /// </summary>
        public int WaitingTimes
        {
            get
            {
                try
                {
                    int retTime = (int)SbxResult.ExportOVASize / 6;
                    if (isExportDDDImage)
                    {
                        retTime = retTime * 2;
                    }

                    if (retTime < 1)
                    {
                        return 1;
                    }

                    return retTime;
                }
                catch
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// The setter runs through the label's Dispatcher, so worker threads can call it; the
        /// getter reads the label directly and must be called on the UI thread.
        /// </summary>
        public string AsycChanglbStatus
        {
            get
            {
                return lbstatus.Content.ToString();
            }
            set
            {
                lbstatus.Dispatcher.Invoke(new Action(() => lbstatus.Content = value), new object[0]);
            }
        }

        public bool needDeleteVM { set; get; }

        public bool isExportDDDImage { set; get; }

        public string SourceVM
        {
            get
            {
                return SbxResult.TempVMName.Value;
            }
            set
            {
                SbxResult.TempVMName.Value = value;
            }
        }

        public string NewVM
        {
            get
            {
                return SbxResult.TargetVMName.Value;
            }
            set
            {
                SbxResult.TargetVMName.Value = value;
            }
        }

        public string ExportUserInputPath
        {
            get
            {
                return SbxResult.TargetOVAName.Value;
            }
        }

        /// <summary>
        /// For a DDD image, the OVA is written next to the user's chosen file and named after
        /// DDDImageGUID, with a fixed name when no GUID is set. It is later wrapped and renamed to
        /// the user's path. Otherwise the export goes straight to the user's path.
        /// </summary>
        public string ExportOVAPath
        {
            get
            {
                if (isExportDDDImage)
                {
                    string GUIDTmpString = string.IsNullOrEmpty(SbxResult.DDDImageGUID) ? "00000000-0000-0000-0000-000000000000.ova" : SbxResult.DDDImageGUID + ".ova";
                    return System.IO.Path.Combine(ExportFileDIR, GUIDTmpString);
                }
                else
                {
                    return SbxResult.TargetOVAName.Value;
                }
            }
        }

        public string ExportFileDIR
        {
            get
            {
                return System.IO.Path.GetDirectoryName(ExportUserInputPath);
            }
        }

        public string ExportFileFile
        {
            get
            {
                return System.IO.Path.GetFileName(ExportUserInputPath);
            }
        }

        public ProcessingOVA()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Start to export ova
        /// </summary>
        public void ProcessOVA()
        {
            // Touches the progress bar, so ProcessOVA must run on the UI thread; this also makes
            // mWorker's progress and completion events arrive there.
            pb.Value = 0;

            // init the status
            needDeleteVM = ExportOVA.IsDeleteTmpeVM;
            isExportDDDImage = ExportOVA.IsExportDDDImage;

            // 開啟BackgroundWorker
            mWorker = new BackgroundWorker();
            mWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(worker_DoWork);
            mWorker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            mWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            mWorker.WorkerReportsProgress = true;
            mWorker.WorkerSupportsCancellation = true;
            mWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Waits in steps of 40 sleeps per percent. Each sleep is 500*WaitingTimes ms, or
        /// 1000*WaitingTimes ms above 90% or for DDD images. With WaitingTimes 1 and no DDD image,
        /// percents 1 to 90 take up to 20 s each and 91 to 99 up to 40 s each, so the timeout comes
        /// after about 2160 s.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Disposing the inner worker at the end of the using block does not stop it if it is
            // still running after a timeout.
            using (BackgroundWorker ova_worker = new BackgroundWorker())
            {
                ova_worker.DoWork += new System.ComponentModel.DoWorkEventHandler(processingOVA_DoWork);
                ova_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mWorker_ova_RunWorkerCompleted);
                ova_worker.WorkerSupportsCancellation = true;
                ova_worker.RunWorkerAsync();

                for (int i = 1; i < 100; i++)
                {
                    mWorker.ReportProgress(i);
                    for (int j = 0; j < 40; j++)
                    {
                        // sleep for 500~1000 ms per waiting unit; the bigger size is, the slower it runs.
                        if (i > 90 || isExportDDDImage)
                        {
                            Thread.Sleep(1000 * WaitingTimes);
                        }
                        else
                        {
                            Thread.Sleep(500 * WaitingTimes);
                        }

                        // Cancellation is seen only after the current sleep, so it can take up to
                        // one sleep interval to respond.
                        if (mWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            VBoxAPI.Terminal();
                            ova_worker.CancelAsync();
                            // Blocks until the inner export has ended, polling once a second,
                            // before the outer worker reports itself cancelled. On this path
                            // progress 100 is never reported.
                            while (ova_worker.IsBusy)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }

                            return;
                        }

                        // The check runs after each sleep, so even a fast export waits at least
                        // one sleep before the bar jumps to 100.
                        if (!ova_worker.IsBusy)
                        {
                            break;
                        }
                    }

                    if (!ova_worker.IsBusy)
                    {
                        break;
                    }
                }

                // timeout
                if (ova_worker.IsBusy)
                {
                    string errMsg = string.Format("Export OVA was timeout in [{0}] ", ExportOVAPath);
                    _log.Error(errMsg);
                    SbxResult.ExportErrMsg = Strings.UC_ProcessingOVA_Timeout_Error;
                }

                mWorker.ReportProgress(100);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. An exception that escapes here reaches
        /// mWorker_ova_RunWorkerCompleted as e.Error.
        /// </summary>
        private void processingOVA_DoWork(object sender, DoWorkEventArgs e)
        {
            // Clears any old file at the user's path first, so the later DDD rename can move the
            // new file there.
            if (File.Exists(ExportUserInputPath))
            {
                File.Delete(ExportUserInputPath);
            }

            // Only resource lookups and formatting on this worker thread use en-US; the UI thread
            // keeps its own culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            VBoxManage vboxMgr = new VBoxManage(VboxDetection.VBoxInstallationPath);
            VM vm = new VM(vboxMgr, SourceVM);

            _log.Info(string.Format("Start to stop {0} ... {1}", SourceVM, Environment.NewLine));
            // Not wrapped in try, so a shutdown failure aborts the export.
            vboxMgr.GracefulShutdown(SourceVM);
            _log.Info(string.Format("End to stop {0} ... {1}", SourceVM, Environment.NewLine));

            _log.Info(string.Format("Start to detach serial port {0} ... {1}", SourceVM, Environment.NewLine));
            // Failure to detach the serial port is only logged and the export continues.
            try
            {
                vboxMgr.DetachSerialPort(SourceVM);
            }
            catch (Exception ex)
            {
                _log.Warn(ex.Message);
            }

            _log.Info(string.Format("End to detach serial port {0} ... {1}", SourceVM, Environment.NewLine));

            _log.Info(string.Format("Start to export {0} to {1} ... {2}", SourceVM, ExportOVAPath, Environment.NewLine));
            try
            {
                vboxMgr.ExportOVA(SourceVM, ExportOVAPath);
            }
            catch (Exception ex)
            {
                // Removes a partial OVA, then rethrows so the completion handler can map the error
                // to a message.
                if (File.Exists(ExportOVAPath))
                {
                    File.Delete(ExportOVAPath);
                }
                _log.Error(string.Format("Fails to export {0} to {1}, because {2}", SourceVM, ExportOVAPath, ex.Message));
                throw ex;
            }

            _log.Info(string.Format("End to export {0} to {1} ... {2}", SourceVM, ExportOVAPath, Environment.NewLine));

            _log.Info(string.Format("Start to fix {0} ... {1}", ExportOVAPath, Environment.NewLine));
            // Failure of this conversion step is only logged; the exported OVA is kept as it is.
            try
            {
                Plugin plugin = new Plugin();
                plugin.ConvertOVAtoOlder(ExportOVAPath);
            }
            catch(Exception ex)
            {
                _log.Warn(ex.Message);
            }

            _log.Info(string.Format("End to fix {0} ... {1}", ExportOVAPath, Environment.NewLine));

            if (isExportDDDImage)
            {
                _log.Info(string.Format("Start to prepare ddd image {0} ... {1}", ExportOVAPath, Environment.NewLine));

                // The ova path
                string tmpeOVAExportPath = ExportOVAPath;
                // The tar name
                string tmpeTARName = tmpeOVAExportPath + ".tar";

                Plugin PluginCmds = new Plugin();

                // 将OVA 包装为tar格式
                PluginCmds.WrapperDDDImage(tmpeOVAExportPath, ExportFileDIR, ExportOVA.DDDJsonFilePath);

                // A failed rename fails the export. The checksum move and the temp-file cleanup
                // share one catch, so a failure there is only logged and the later steps are
                // skipped.
                _log.Info(string.Format("Rename {0} to {1}", tmpeTARName, ExportUserInputPath));
                File.Move(tmpeTARName, ExportUserInputPath);
                try
                {
                    //还有对应的sha文件要迁移
                    string OldShaFile = System.IO.Path.Combine(ExportFileDIR, System.IO.Path.GetFileName(tmpeOVAExportPath) + ".sha256");
                    // For a user path C:\out\box.ova, the checksum <guid>.ova.sha256 in the same
                    // folder becomes C:\out\box.sha256.
                    string NewShaFile = System.IO.Path.ChangeExtension(ExportUserInputPath, null) + ".sha256";
                    if (File.Exists(OldShaFile))
                    {
                        _log.Info(string.Format("Rename {0} to {1}", OldShaFile, NewShaFile));
                        File.Move(OldShaFile, NewShaFile);
                    }

                    // delete tmp or dirty file/dir
                    if (File.Exists(tmpeOVAExportPath))
                    {
                        File.Delete(tmpeOVAExportPath);
                    }

                    // Deletes the DDD JSON input file after wrapping, so it is no longer there for
                    // a later export.
                    if (File.Exists(ExportOVA.DDDJsonFilePath))
                    {
                        File.Delete(ExportOVA.DDDJsonFilePath);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn(ex.Message);
                }

                _log.Info(string.Format("End to prepare ddd image {0} ... {1}", ExportOVAPath, Environment.NewLine));
            }

            if (needDeleteVM)
            {
                // Every removal failure is only logged, so the export still counts as successful.
                try
                {
                    _log.Info(string.Format("Start to remove {0} ... {1}", SourceVM, Environment.NewLine));

                    vboxMgr.DeleteVM(SourceVM);

                    _log.Info(string.Format("End to remove {0} ... {1}", SourceVM, ExportOVAPath, Environment.NewLine));

                    _log.Info(string.Format("Start to remove {0} paths ... {1}", SourceVM, Environment.NewLine));
                    foreach (string vmPath in vm.VMPaths)
                    {
                        if (Directory.Exists(vmPath))
                        {
                            _log.Info(string.Format("remove {0} ... {1}", vmPath, Environment.NewLine));
                            // The single-argument Directory.Delete removes only empty directories;
                            // a non-empty one throws, which ends the loop and skips the remaining
                            // paths.
                            Directory.Delete(vmPath);
                        }
                    }
                    _log.Info(string.Format("End to remove {0} paths... {1}", SourceVM, ExportOVAPath, Environment.NewLine));
                }
                catch (Exception ex)
                {
                    _log.Warn(ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs when the real export ends and turns its outcome into SbxResult.ExportErrMsg or
        /// IsExportSuccess.
        /// </summary>
        private void mWorker_ova_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                _log.Info(string.Format("Export OVA file was canceled in [{0}].", ExportOVAPath));
                return;
            }

            // Error codes are matched as substrings of the message in the order below, and the
            // first match wins. If none match, ExportErrMsg is left unchanged.
            if (e.Error is VBoxManageException)
            {
                _log.Error("Export OVA file was failed");
                _log.Error(e.Error.Message);

                if (e.Error.Message.Contains(VBoxError.VBOX_E_FILE_ERROR))
                {
                    SbxResult.ExportErrMsg = Strings.UC_ProcessingResult_ExportFaild_Message;
                }
                else if (e.Error.Message.Contains(VBoxError.VBOX_E_IPRT_ERROR))
                {
                    SbxResult.ExportErrMsg = Strings.UC_ProcessingResult_Export_VBOX_E_IPRT_ERROR;
                }
                else if (e.Error.Message.Contains(VBoxError.VBOX_E_OBJECT_IN_USE))
                {
                    SbxResult.ExportErrMsg = Strings.UC_ProcessingResult_Export_VBOX_E_OBJECT_IN_USE;
                }
                else if (e.Error.Message.Contains(VBoxError.VBOX_E_OBJECT_NOT_FOUND))
                {
                    SbxResult.ExportErrMsg = Strings.UC_ProcessingResult_Export_VBOX_E_OBJECT_NOT_FOUND;
                }
                else if (e.Error.Message.Contains(VBoxError.VBOX_E_VM_ERROR))
                {
                    SbxResult.ExportErrMsg = Strings.UC_ProcessingResult_Export_VBOX_E_VM_ERROR;
                }
                else if (e.Error.Message.Contains(VBoxError.VBOX_E))
                {
                    SbxResult.ExportErrMsg = Strings.Vbox_Error_FindSupport;
                }
            }
            else if (e.Error != null)
            {
                _log.Error(e.Error.Message);
                SbxResult.ExportErrMsg = Strings.Unexpect_Error_FindSupport;
            }
            else
            {
                SbxResult.IsExportSuccess = true;
                _log.Info(string.Format("Export OVA was successin [{0}] ", ExportOVAPath));
            }
        }

        /// <summary>
        /// Only moves the bar forward, so a lower value reported late never makes it go back.
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage > pb.Value)
            {
                pb.Value = e.ProgressPercentage;
            }
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On cancellation both events fire, the cancel event first.
            if (e.Cancelled && OVACancelComplete != null)
            {
                OVACancelComplete(this, new RoutedEventArgs());
            }

            if (OVAComplete != null)
            {
                OVAComplete(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// 取消匯出
        /// </summary>
        public void Cancel_All()
        {
            // CancelAsync only sets a flag; worker_DoWork picks it up after its current sleep and
            // then waits for the inner export to end.
            if (this.mWorker != null && this.mWorker.IsBusy == true)
            {
                _log.Info("Cancel the current export jobs");
                this.mWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Fires for every bar change, including the reset to 0 in ProcessOVA, and shows the new
        /// value in the status label.
        /// </summary>
        private void pb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            AsycChanglbStatus = string.Format(Strings.Prepare_Sbx_Progress_Complete, pb.Value);
        }
    }
}
