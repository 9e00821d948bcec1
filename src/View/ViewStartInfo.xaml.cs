/*
 * Fills the wizard's start screen with a version label, built from the deployment or assembly
 * version, and a read-me link that is active only when App.IsTrend is true.
 */
using SbxWizard.Resources;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SbxWizard.View
{
    /// <summary>
    /// ViewStartInfo.xaml 的互動邏輯
    /// </summary>
    public partial class ViewStartInfo : UserControl
    {
        public string CurrentVersion
        {
            get
            {
                // A network-deployed install reports its deployment version; otherwise the
                // executing assembly's version is used.
                string version = System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed
                                        ? System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString()
                                        : System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                string[] split_version = version.Split('.');

                if (split_version.Count() == 4)
                {
                    version = split_version[0] + "." + split_version[1] + "." + split_version[3];
                }

                return version;
            }
        }

        public ViewStartInfo()
        {
            InitializeComponent();
            this.lbVersion.Content = "v" + CurrentVersion + " (c) 2025 " + App.CompanyName;

            if (App.IsTrend)
            {
                this.hlReadMe.NavigateUri = new Uri(Strings.UC_ViewStartInfo_Readem_Url);
            }
            else
            {
                // Otherwise the link is disabled and its text cleared, so no read-me entry shows.
                this.hlReadMe.IsEnabled = false;
                this.tbReadMe.Text = string.Empty;
            }
        }

        private void hlReadMe_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Passes the URI string to Process.Start, which opens it with the system's default
            // handler.
            Process.Start(e.Uri.ToString());
        }
    }
}
