using SbxWizard.Resources;
using System.Windows.Controls;

namespace SbxWizard.View
{
    /// <summary>
    /// UELA.xaml 的互動邏輯
    /// </summary>
    public partial class UELA : UserControl
    {
        public UELA()
        {
            InitializeComponent();
            // Only the text is shown here; MainWindow.mainWizard_Next records the acceptance.
            this.tbAgreement.Text = Strings.UC_UELA_Agreement;
        }
    }
}
