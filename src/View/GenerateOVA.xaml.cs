using SbxWizard.View.ResultInfo;
using System.Windows;
using System.Windows.Controls;

namespace SbxWizard.View
{
    /// <summary>
    /// GenerateOVA.xaml 的互動邏輯
    /// </summary>
    public partial class GenerateOVA : UserControl
    {
        public event RoutedEventHandler Complete;
        public event RoutedEventHandler Cancel;

        public bool IsExportSuccess
        {
            get { return ProcessingResult.SbxResult.IsExportSuccess; }
        }

        public bool IsExportBusy
        {
            get { return this.ucProcessingOVA.mWorker != null && this.ucProcessingOVA.mWorker.IsBusy; }
        }

        public GenerateOVA()
        {
            InitializeComponent();
        }

        public void Generate()
        {
            this.ucPrepareOVAResult.Visibility = Visibility.Hidden;
            this.ucProcessingOVA.Visibility = Visibility.Visible;
            this.ucProcessingOVA.ProcessOVA();
        }

        public void Cancel_Task()
        {
            this.ucProcessingOVA.Cancel_All();
        }

        private void ucProcessingOVA_OVAComplete(object sender, RoutedEventArgs e)
        {
            this.ucProcessingOVA.Visibility = Visibility.Hidden;
            this.ucPrepareOVAResult.Visibility = Visibility.Visible;
            this.ucPrepareOVAResult.Result_Loaded();
            if (Complete != null)
            {
                Complete(this, new RoutedEventArgs());
            }
        }

        private void ucProcessingOVA_OVACancelComplete(object sender, RoutedEventArgs e)
        {
            if (Cancel != null)
            {
                Cancel(this, new RoutedEventArgs());
            }
        }
    }
}
