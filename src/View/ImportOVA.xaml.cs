using System.Windows;
using System.Windows.Controls;

namespace SbxWizard.View
{
    /// <summary>
    /// ImportOVA.xaml 的互動邏輯
    /// </summary>
    public partial class ImportOVA : UserControl
    {
        public event RoutedEventHandler Selected;

        public string OVAPath
        {
            get { return this.tbOVAPath.Text; }
        }

        public ImportOVA()
        {
            InitializeComponent();
        }

        private void btBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".ova";
            dlg.Filter = "Open Virtualization Format Archive (*.ova)|*.ova";

            // A cancelled dialog keeps the previous path and raises nothing.
            if (dlg.ShowDialog() == true)
            {
                this.tbOVAPath.Text = dlg.FileName;
                if (Selected != null)
                {
                    Selected(this, new RoutedEventArgs());
                }
            }
        }
    }
}
