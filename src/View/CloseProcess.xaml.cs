using SbxWizard.Libs.sandbox;
using System;
using System.ComponentModel;
using System.Windows;

namespace SbxWizard.View
{
    /// <summary>
    /// CloseProcess.xaml 的互動邏輯
    /// </summary>
    public partial class CloseProcess : Window
    {
        private BackgroundWorker mWorker;

        /// <summary>
        /// Set by MainWindow.closeVM before the dialog is shown.
        /// </summary>
        public PrepareVM ucPrepareVM { get; set; }

        public CloseProcess()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Finishes what do_activation left for later: the VM it kept is shut down and its serial
        /// port detached off the UI thread, and the dialog closes when that is done.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.ucPrepareVM.ucProcessingSBX.SBXVMShutdownEventHanlder += new SBXProgressEventHandler(ucProcessingSBX_SBXVMShutdown);
            mWorker = new BackgroundWorker();
            mWorker.DoWork += new DoWorkEventHandler(closeProcess_DoWork);
            mWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(closeProcess_RunWorkerCompleted);
            mWorker.RunWorkerAsync();
        }

        private void closeProcess_DoWork(object sender, DoWorkEventArgs e)
        {
            this.ucPrepareVM.ucProcessingSBX.dettachVM(null);
        }

        private void closeProcess_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.ucPrepareVM.ucProcessingSBX.SBXVMShutdownEventHanlder -= new SBXProgressEventHandler(ucProcessingSBX_SBXVMShutdown);
            this.Close();
        }

        private void ucProcessingSBX_SBXVMShutdown(object sender, ProgressArgs e)
        {
            // Raised on the worker thread, so the controls are updated through the dispatcher.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.pb.Value = e.iPercentage;
                this.lbstatus.Content = e.szMsg;
            }));
        }
    }
}
