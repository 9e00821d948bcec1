using SbxWizard.Libs.interfaces;
using SbxWizard.Libs.sandbox;
using SbxWizard.View.ResultInfo;
using System.Windows;
using System.Windows.Controls;

namespace SbxWizard.View
{
    /// <summary>
    /// PrepareVM.xaml 的互動邏輯
    /// </summary>
    public partial class PrepareVM : UserControl
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public event RoutedEventHandler Complete;
        public event RoutedEventHandler Cancel;
        public event RoutedEventHandler Retry;

        public bool IsPrepareSuccees
        {
            get { return ProcessingResult.SbxResult.IsSuccess; }
        }

        public bool IsActivationSuccess
        {
            get { return ProcessingResult.SbxResult.IsActivationSuccess; }
        }

        public bool IsPrepareBusy
        {
            get { return this.ucProcessingSBX.mWorker != null && this.ucProcessingSBX.mWorker.IsBusy; }
        }

        public bool IsProcessingVisable
        {
            get { return this.ucProcessingSBX.Visibility == Visibility.Visible; }
        }

        public PrepareVM()
        {
            InitializeComponent();
        }

        public void PrepareSBX()
        {
            this.ucPrepareResult.Visibility = Visibility.Hidden;
            this.ucProcessingSBX.Visibility = Visibility.Visible;
            this.ucProcessingSBX.ProcessSBX();
        }

        public void Cancel_Task()
        {
            this.ucProcessingSBX.Cancel_All();
        }

        private void ucProcessingSBX_SBXComplete(object sender, RoutedEventArgs e)
        {
            Results sbxResult = ProcessingResult.SbxResult;
            // The result page must be visible before it loads, because Result_Loaded copies the
            // page's visibility to the Retry button.
            this.ucProcessingSBX.Visibility = Visibility.Hidden;
            this.ucPrepareResult.Visibility = Visibility.Visible;
            this.ucPrepareResult.wpRcovery.Visibility = Visibility.Collapsed;

            if (sbxResult.IsSkipActivation && sbxResult.IsSuccess)
            {
                this.ucPrepareResult.AlertPage_Loaded();
            }
            else if (sbxResult.IsResetActivation && sbxResult.IsActivationSuccess)
            {
                this.ucPrepareResult.RecoverPage_Loaded();
            }
            else
            {
                this.ucPrepareResult.Result_Loaded();
                // Skip and Reset are offered for a hardened Windows guest that validated but did
                // not activate.
                if (sbxResult.osCategory == Results.OSCategory.Windows && sbxResult.IsValidationSuccess
                    && sbxResult.IsAntiEvasionSuccess && !sbxResult.IsActivationSuccess)
                {
                    this.ucPrepareResult.wpRcovery.Visibility = Visibility.Visible;
                }
            }
            // A skip or reset request is used by one run only, and after a retry the wizard's
            // action is again the one the preparation began with.
            sbxResult.IsSkipActivation = false;
            sbxResult.IsResetActivation = false;
            Application.Current.Resources["CurrentAction"] = sbxResult.CurrentAction;

            if (Complete != null)
            {
                Complete(this, new RoutedEventArgs());
            }
        }

        private void ucProcessingSBX_SBXCancelComplete(object sender, RoutedEventArgs e)
        {
            if (Cancel != null)
            {
                Cancel(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// ProcessingSBX.dettachVM raises this without a null check, so it is always subscribed;
        /// CloseProcess shows the same progress while the window closes.
        /// </summary>
        private void ucProcessingSBX_SBXVMShutdown(object sender, ProgressArgs e)
        {
            _log.Info(e.szMsg);
        }

        private void ucPrepareResult_RetryToProcess(object sender, RoutedEventArgs e)
        {
            Application.Current.Resources["CurrentAction"] = PrepareAction.RETRY;
            if (Retry != null)
            {
                Retry(this, new RoutedEventArgs());
            }
            PrepareSBX();
        }
    }
}
