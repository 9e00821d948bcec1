/*
 * Drives a wizard page where the user picks between importing an OVA and cloning an existing VM,
 * and stores the choice in the application-wide resource dictionary rather than in fields, so the
 * values outlive this control. Each radio's handler sets CurrentAction and swaps which child
 * control is visible. Choosing clone first reloads the VM list on a BackgroundWorker, with both
 * radios disabled and a loading image shown. targetVM_Selected copies the target from the chosen
 * child into TargetVM, and refresh_button turns MainWindow.CanSelectNextPage on only when an
 * action and a non-empty target are both set.
 */
using log4net;
using SbxWizard.Libs.interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SbxWizard.View
{
    /// <summary>
    /// SpecifyVM.xaml 的互動邏輯
    /// </summary>
    public partial class SpecifyVM : UserControl, ISpecifyVM
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private BackgroundWorker mWorker;

        /// <summary>
        /// An absent key reads as NOTHING, so the page has no action until one is stored.
        /// </summary>
        public PrepareAction CurrentAction
        {
            get
            {
                return Application.Current.Resources.Contains("CurrentAction") ? (PrepareAction)Application.Current.Resources["CurrentAction"] : PrepareAction.NOTHING;
            }

            set
            {
                Application.Current.Resources["CurrentAction"] = value;
            }
        }

        /// <summary>
        /// An absent key reads as false; within this page it is written only on the clone path of
        /// targetVM_Selected.
        /// </summary>
        public bool NeedClone
        {
            get
            {
                return (Application.Current.Resources.Contains("NeedClone") && (bool)Application.Current.Resources["NeedClone"]);
            }

            set
            {
                Application.Current.Resources["NeedClone"] = value;
            }
        }

        /// <summary>
        /// Holds a VM from the select control or an OVA path, depending on CurrentAction; an absent
        /// key reads as empty, which keeps the Next page blocked.
        /// </summary>
        public string TargetVM
        {
            get
            {
                return Application.Current.Resources.Contains("TargetVM") ? (string)Application.Current.Resources["TargetVM"] : string.Empty;
            }

            set
            {
                Application.Current.Resources["TargetVM"] = value;
            }
        }

        /// <summary>
        /// An absent key reads as false; within this page only the checkbox handler writes it.
        /// </summary>
        public bool EanbleAntiEvasion
        {
            get
            {
                return (Application.Current.Resources.Contains("EanbleAntiEvasion") && (bool)Application.Current.Resources["EanbleAntiEvasion"]);
            }
            set
            {
                Application.Current.Resources["EanbleAntiEvasion"] = value;
            }
        }

        public SpecifyVM()
        {
            InitializeComponent();

            // Both radios share this handler, so any Checked event re-reads the target and
            // refreshes the Next button.
            rbCloneVM.Checked += new RoutedEventHandler(targetVM_Selected);
            rbImportOVA.Checked += new RoutedEventHandler(targetVM_Selected);
        }

        /// <summary>
        /// Rebuilds CurrentAction from the radios' current state, testing import before clone, then
        /// re-evaluates the Next button.
        /// </summary>
        public void SpecifyVM_Load()
        {
            if (rbImportOVA.IsChecked.Value)
            {
                CurrentAction = PrepareAction.IMPORT;
            }
            else if (rbCloneVM.IsChecked.Value)
            {
                CurrentAction = PrepareAction.CLONE;
            }
            else
            {
                CurrentAction = PrepareAction.NOTHING;
            }

            refresh_button();
        }

        private void rbImportOVA_Checked(object sender, RoutedEventArgs e)
        {
            ucImportOVA.Visibility = Visibility.Visible;
            ucSelectVM.Visibility = Visibility.Hidden;
            CurrentAction = PrepareAction.IMPORT;
        }

        private void rbCloneVM_Checked(object sender, RoutedEventArgs e)
        {
            // The reload runs asynchronously, so the list fills after the visibility switch below.
            Refresh_VMList();
            ucImportOVA.Visibility = Visibility.Hidden;
            ucSelectVM.Visibility = Visibility.Visible;
            CurrentAction = PrepareAction.CLONE;
        }

        public void Refresh_VMList()
        {
            // The radios stay disabled until the completed handler runs, so the mode cannot change
            // mid-load; each call creates a new worker and replaces the field.
            rbCloneVM.IsEnabled = false;
            rbImportOVA.IsEnabled = false;
            imLoading.Visibility = Visibility.Visible;
            mWorker = new BackgroundWorker();
            // The completed handler calls CancelAsync when listing fails.
            mWorker.WorkerSupportsCancellation = true;
            mWorker.DoWork += new DoWorkEventHandler(listVMs_DoWork);
            mWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(listVMs_RunWorkerCompleted);
            mWorker.RunWorkerAsync();
        }

        private void listVMs_DoWork(object sender, DoWorkEventArgs e)
        {
            // SelectVM_Loaded works with UI controls, so it is marshalled to the UI thread; the
            // worker thread only blocks until it returns, and an exception thrown there reaches
            // the completed handler as e.Error.
            Dispatcher.Invoke(new System.Action(() =>
            {
                ucSelectVM.SelectVM_Loaded();
            }));
        }

        private void listVMs_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure is only logged; the radios and loading image below are restored on every
            // outcome.
            if ((e.Error != null) || (e.Cancelled))
            {
                _log.Error("List vms failed.");
                _log.Error(e.Error.Message);
                mWorker.CancelAsync();
            }

            rbCloneVM.Dispatcher.Invoke(new System.Action(() =>
            {
                rbCloneVM.IsEnabled = true;
            }));

            rbImportOVA.Dispatcher.Invoke(new System.Action(() =>
            {
                rbImportOVA.IsEnabled = true;
            }));

            imLoading.Dispatcher.Invoke(new System.Action(() =>
            {
                imLoading.Visibility = Visibility.Hidden;
            }));
        }

        private void targetVM_Selected(object sender, RoutedEventArgs e)
        {
            // Branches on the action already stored, so CurrentAction must be updated before this
            // runs; with NOTHING, the previous TargetVM is kept.
            if (CurrentAction == PrepareAction.CLONE)
            {
                TargetVM = this.ucSelectVM.VM;
                NeedClone = this.ucSelectVM.NeedClone;
            }
            else if (CurrentAction == PrepareAction.IMPORT)
            {
                TargetVM = this.ucImportOVA.OVAPath;
            }

            refresh_button();
        }

        private void refresh_button()
        {
            // For example, CLONE with an empty TargetVM gives false, while IMPORT with a stored
            // OVA path gives true.
            if ((CurrentAction != PrepareAction.NOTHING) && (!string.IsNullOrEmpty(TargetVM)))
            {
                MainWindow.CanSelectNextPage = true;
            }
            else
            {
                MainWindow.CanSelectNextPage = false;
            }
        }

        private void cbHwEvation_Checked(object sender, RoutedEventArgs e)
        {
            // Copies the checkbox state into the shared resource read by EanbleAntiEvasion.
            EanbleAntiEvasion = this.cbHwEvation.IsChecked.Value;
        }
    }
}
