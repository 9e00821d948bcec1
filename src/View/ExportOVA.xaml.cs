using SbxWizard.Libs.sandbox;
using SbxWizard.View.ResultInfo;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace SbxWizard.View
{
    /// <summary>
    /// ExportOVA.xaml 的互動邏輯
    /// </summary>
    public partial class ExportOVA : UserControl
    {
        /// <summary>
        /// Set by MainWindow on entering the page; ProcessingOVA removes the exported VM when true.
        /// </summary>
        public static bool IsDeleteTmpeVM { get; set; }

        public static bool IsExportDDDImage { get; private set; }

        /// <summary>
        /// The image description written for the DDD package; set when the DDD option is checked.
        /// </summary>
        public static string DDDJsonFilePath { get; private set; }

        private Results SbxResult
        {
            get { return ProcessingResult.SbxResult; }
        }

        public ExportOVA()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new preparation gives a new result, so the path is read back from it each time the
        /// page is shown.
        /// </summary>
        private void ExportOVA_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                this.tbOVAPath.Text = SbxResult.TargetOVAName._value;
                refresh_button();
            }
        }

        private void btBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = ".ova";
            dlg.Filter = "Open Virtualization Format Archive (*.ova)|*.ova";

            if (dlg.ShowDialog() == true)
            {
                this.tbOVAPath.Text = dlg.FileName;
                SbxResult.TargetOVAName.Value = dlg.FileName;
                SbxResult.TargetVMName.Value = Path.GetFileNameWithoutExtension(dlg.FileName);
                refresh_button();
            }
        }

        private void cbExportDDDimage_Changed(object sender, RoutedEventArgs e)
        {
            IsExportDDDImage = this.cbExportDDDimage.IsChecked.Value;
            if (IsExportDDDImage)
            {
                // The GUID names the exported image, and the JSON file describes it.
                SbxResult.DDDImageGUID = Guid.NewGuid().ToString();
                // GenerateDetailDDDJson is Report's own and reads osCategory itself.
                Report report = new WindowsReport(SbxResult);
                DDDJsonFilePath = report.GenerateDetailDDDJson();
            }
        }

        /// <summary>
        /// Sets the Next state of the page holding this view, which need not be the current page
        /// when visibility changes.
        /// </summary>
        private void refresh_button()
        {
            ((WizardPage)this.Parent).CanSelectNextPage = !string.IsNullOrEmpty(this.tbOVAPath.Text);
        }
    }
}
