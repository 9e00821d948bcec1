using SbxWizard.Libs.virtualbox;
using System.Windows;
using System.Windows.Controls;

namespace SbxWizard.View
{
    /// <summary>
    /// SelectVM.xaml 的互動邏輯
    /// </summary>
    public partial class SelectVM : UserControl
    {
        public event RoutedEventHandler Selected;

        /// <summary>
        /// Reads null while no machine is selected.
        /// </summary>
        public string VM
        {
            get { return (string)this.lbVMs.SelectedItem; }
        }

        public bool NeedClone
        {
            get { return this.cbClone.IsChecked.Value; }
        }

        public SelectVM()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new VBoxManage gives a list of its own, so the shown list is not refilled by other
        /// callers of ListVMs.
        /// </summary>
        public void SelectVM_Loaded()
        {
            this.lbVMs.ItemsSource = new VBoxManage(VboxDetection.VBoxInstallationPath).ListVMs;
        }

        private void selection_Changed(object sender, RoutedEventArgs e)
        {
            if (Selected != null)
            {
                Selected(this, new RoutedEventArgs());
            }
        }
    }
}
