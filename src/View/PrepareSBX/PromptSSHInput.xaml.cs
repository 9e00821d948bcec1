using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace SbxWizard.View.PrepareSBX
{
    /// <summary>
    /// Asks for the address and SSH port of a bridged Linux guest.
    /// </summary>
    public partial class PromptSSHInput : Window
    {
        /// <summary>
        /// Null unless OK was pressed.
        /// </summary>
        public UserInputStorageSSHInfo userInput { get; private set; }

        public PromptSSHInput()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OK is enabled only for an address written in its full form, such as 192.168.1.10 (a
        /// shorthand such as "10.1" parses but reads back differently), and a port from 1 to 65535.
        /// </summary>
        private void input_TextChanged(object sender, TextChangedEventArgs e)
        {
            IPAddress address;
            int port;
            string ip = this.tbIP.Text.Trim();
            this.btOK.IsEnabled = IPAddress.TryParse(ip, out address) && address.ToString() == ip
                && int.TryParse(this.tbPort.Text.Trim(), out port) && port >= 1 && port <= 65535;
        }

        private void btOK_Click(object sender, RoutedEventArgs e)
        {
            this.userInput = new UserInputStorageSSHInfo { ip = this.tbIP.Text.Trim(), port = int.Parse(this.tbPort.Text.Trim()) };
            this.DialogResult = true;
        }
    }
}
