/*
 * Drives a wizard that prepares a virtual machine as a sandbox and exports it: an intro and EULA
 * step, a check of the installed VM host, choosing a target VM, preparing it, choosing export
 * options and generating an OVA. Page Enter handlers set each page's title and which wizard
 * buttons (Next, Back, Cancel, Finish) are enabled, and the Complete and Cancel events of the
 * embedded user controls change those flags again once their work ends. The IsProcess flag ties
 * SpecifyPage_Leave to PrepareSbxPage_Enter, so preparation starts only after the specify page has
 * been left. The Cancel, Next, Back and window-closing handlers ask for confirmation, cancel
 * running tasks or jump to another page depending on the current page. Test helpers at the end
 * exercise VM, export and report code with fixed inputs.
 */
using SbxWizard.Libs.sandbox;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SbxWizard.Resources;
using SbxWizard.View;
using ResultInfo = SbxWizard.View.ResultInfo;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Libs.interfaces;
using System.Threading;
using Xceed.Wpf.Toolkit.Core;
using System.Management;
using log4net;
using System.Reflection;

namespace SbxWizard
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ISpecifyVM
    {
        /// <summary>
        /// Set when the specify page is left and cleared by PrepareSbxPage_Enter; if the prepare
        /// page is entered while it is false, the handler returns at once and no new preparation
        /// starts.
        /// </summary>
        private bool IsProcess;
        /// <summary>
        /// Progress dialog built anew by closeVM each time it runs; it is given the prepare control
        /// so it can work on that control's VM.
        /// </summary>
        private CloseProcess closeWindow;
        /// <summary>
        /// Class-wide log4net logger named after MainWindow.
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public MainWindow()
        {
            InitializeComponent();
            // EULA acceptance is stored only as the existence of a file named "Agreed", resolved
            // against the current working directory, so starting the program from another folder
            // shows the EULA again.
            this.IsUELAAgreed = File.Exists("Agreed");
        }

        #region Define public variable for 3rd part
        /// <summary>
        /// When true, Next on the intro page and Back on the detection page skip over the EULA
        /// page.
        /// </summary>
        private bool IsUELAAgreed { get; set; }

        /// <summary>
        /// Get the main window which is running
        /// </summary>
        public static MainWindow CurrentMainWindow
        {
            get
            {
                // Returns the first open window whose exact runtime type is MainWindow, or null
                // when none is open; the static CanSelectNextPage accessor below dereferences the
                // result directly, so it needs that window to exist.
                foreach (Window w in App.Current.Windows)
                {
                    if (w.GetType() == typeof(MainWindow))
                    {
                        return w as MainWindow;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Get/Set the wizard "Next" button is enabled
        /// </summary>
        public static bool CanSelectNextPage
        {
            // Reads the Value of the current page's nullable flag, so the page must have a value
            // set; the setter changes the current page only, not the wizard-wide flag.
            get { return MainWindow.CurrentMainWindow.mainWizard.CurrentPage.CanSelectNextPage.Value; }
            set { MainWindow.CurrentMainWindow.mainWizard.CurrentPage.CanSelectNextPage = value; }
        }

        /// <summary>
        /// The current action of Sandbox prepartion tool processed
        /// </summary>
        public PrepareAction CurrentAction
        {
            // These three read-only properties forward to the specify control, which owns the
            // user's choice of action, clone option and target VM.
            get { return this.ucSpecifyVM.CurrentAction; }
        }

        /// <summary>
        /// Boolean Variable to describe the target VM should clone
        /// </summary>
        public bool NeedClone
        {
            get { return this.ucSpecifyVM.NeedClone; }
        }

        /// <summary>
        /// String Variable to store the target VM sepcified by user
        /// </summary>
        public string TargetVM
        {
            get { return this.ucSpecifyVM.TargetVM; }
        }
        #endregion

        #region Events for main page
        // Event on Main Wizard
        private void IntroPage_Enter(object sender, RoutedEventArgs e)
        {
            // The label is restored here because a successful export renames Cancel to "Back to
            // Home", and mainWizard_Cancel reads the label to decide whether to return home or
            // close.
            this.mainWizard.CancelButtonContent = Strings.Wizard_Cancel;
            this.mainWizard.CanFinish = true;
            // Cancel is disabled on the start page, and CanFinish is enabled. Next is enabled
            // again, as the export pages disable it before "Back to Home" leads here.
            this.mainWizard.CanCancel = false;
            this.mainWizard.CanSelectNextPage = true;
            // Logs the version each time the intro page is entered, including after "Back to
            // Home".
            _log.Info(String.Format("VAIPT version:{0}", this.ucViewStartInfo.CurrentVersion));
        }

        private void NotDetectVBoxPage_Enter(object sender, RoutedEventArgs e)
        {
            // The version check runs again on every entry, so a host installed or updated while
            // the wizard is open is picked up; its IsAcceptVBox result only chooses the page title
            // here.
            this.ucVboxDetection.Check_Vbox_Version();
            if (this.ucVboxDetection.IsAcceptVBox)
            {
                this.NotDetectVBoxPage.Title = Strings.Wizard_Page_Title_SystemRequirement;
            }
            else
            {
                this.NotDetectVBoxPage.Title = Strings.Wizard_Page_Title_VboxWrongVersion;
            }
        }

        private void SpecifyPage_Enter(object sender, RoutedEventArgs e)
        {
            this.SpecifyPage.Title = Strings.Wizard_Page_Title_SpecifyPage;
            // The control is loaded before the list refresh, and the refresh is skipped for
            // non-CLONE actions as the existing note says.
            this.ucSpecifyVM.SpecifyVM_Load();
            // The VM list is refreshed only for CLONE. Other actions keep the list they have.
            if (this.CurrentAction == PrepareAction.CLONE)
            {
                this.ucSpecifyVM.Refresh_VMList();
            }
            // Back is enabled again because the prepare page disables it while running and its
            // cancel path returns here.
            this.mainWizard.CanSelectPreviousPage = true;
        }

        private void SpecifyPage_Leave(object sender, RoutedEventArgs e)
        {
            // Arms PrepareSbxPage_Enter; this runs on any exit from the page, whichever way the
            // wizard moves.
            IsProcess = true;
        }

        private void PrepareSbxPage_Enter(object sender, RoutedEventArgs e)
        {
            // Consumes the flag so that a later entry into the prepare page without passing the
            // specify page again does not restart preparation.
            if (IsProcess)
            {
                IsProcess = false;
            }
            else
            {
                return;
            }
            // All navigation is locked and only Cancel is left while preparation runs;
            // ucPrepareVM_Complete and OnRetryProcess later set these flags.
            this.mainWizard.CanSelectNextPage = false;
            this.mainWizard.CanSelectPreviousPage = false;
            this.mainWizard.CanCancel = true;
            this.mainWizard.CanFinish = false;
            this.PrepareSbxPage.Title = Strings.Wizard_Page_Title_PrepareSbxPage_Enter;
            // Starts the preparation; its outcome is handled in ucPrepareVM_Complete through
            // IsPrepareSuccees and IsActivationSuccess.
            this.ucPrepareVM.PrepareSBX();
        }

        private void ExportOVAPage_Enter(object sender, RoutedEventArgs e)
        {
            this.ExportOVAPage.Title = Strings.Wizard_Page_Title_ExportOVAPage_Enter;
            this.mainWizard.CanFinish = false;
            this.mainWizard.CanSelectNextPage = true;
            this.mainWizard.CanSelectPreviousPage = true;
            // The DDD image export option is cleared on every entry, so it must be chosen again
            // after going back.
            MainWindow.CurrentMainWindow.ucExportOVA.cbExportDDDimage.IsChecked = false;
            // The temporary VM is kept after export only when a CLONE action worked on the
            // user's VM in place, without cloning. A clone, or any other action, is deleted.
            if (this.CurrentAction == PrepareAction.CLONE)
            {
                if (!this.NeedClone)
                {
                    ExportOVA.IsDeleteTmpeVM = false;
                }
                else
                {
                    ExportOVA.IsDeleteTmpeVM = true;
                }
            }
            else
            {
                ExportOVA.IsDeleteTmpeVM = true;
            }
        }

        private void PrepareOVAPage_Enter(object sender, RoutedEventArgs e)
        {
            // Export starts before the buttons are locked; ucGenerateOVA_Complete sets CanFinish
            // to true when it ends, which is how the Cancel and Closing handlers tell a running
            // export from a finished one.
            this.ucGenerateOVA.Generate();
            this.mainWizard.CanCancel = true;
            this.mainWizard.CanSelectNextPage = false;
            this.mainWizard.CanSelectPreviousPage = false;
            this.PrepareOVAPage.Title = Strings.Wizard_Page_Title_PrepareOVAPage_Enter;
        }
        #endregion

        #region Events for 3rd part control

        private void ucGenerateOVA_Complete(object sender, RoutedEventArgs e)
        {
            // On success the Cancel label becomes "Back to Home" padded with spaces;
            // mainWizard_Cancel trims the label before comparing, so the padding does not break
            // the match. On failure Back is enabled so export options can be changed and the
            // export retried.
            if (this.ucGenerateOVA.IsExportSuccess)
            {
                this.PrepareOVAPage.Title = Strings.Wizard_Page_Title_PrepareOVAPage_IsExportSuccess;
                this.mainWizard.CancelButtonContent = " " + Strings.Back_To_Home + " ";
            }
            else
            {
                this.mainWizard.CanSelectPreviousPage = true;
                this.PrepareOVAPage.Title = Strings.Wizard_Page_Title_PrepareOVAPage_IsExportFailed;
                this.mainWizard.CanSelectNextPage = false;
            }
            // Set in both cases; this ends the "export running" state that mainWizard_Cancel and
            // Window_Closing test with !CanFinish.
            this.mainWizard.CanFinish = true;
        }

        private void ucPrepareVM_Complete(object sender, RoutedEventArgs e)
        {
            // Three outcomes: preparation failed (Next off), prepared but not activated (Next on,
            // with a warning later in mainWizard_Next), or prepared and activated (Next on);
            // Cancel is turned off in both successful cases.
            if (this.ucPrepareVM.IsPrepareSuccees == false)
            {
                this.PrepareSbxPage.Title = Strings.Wizard_Page_Title_PrepareSbxPage_Usuccessful;
                this.mainWizard.CanSelectNextPage = false;
            }
            else
            {
                if (this.ucPrepareVM.IsActivationSuccess == false)
                {
                    this.PrepareSbxPage.Title = Strings.Wizard_Page_Title_PrepareSbxPage_ProductNotActivated;
                    this.mainWizard.CanSelectNextPage = true;
                    this.mainWizard.CanCancel = false;
                }
                else
                {
                    this.PrepareSbxPage.Title = Strings.Wizard_Page_Title_PrepareSbxPage_IsPrepareSuccees;
                    this.mainWizard.CanSelectNextPage = true;
                    this.mainWizard.CanCancel = false;
                }
            }
            // Avoid some UC can't refresh screen
            _log.Debug("Check the wizard title to:" + this.PrepareSbxPage.Title);
            // Back is allowed after every outcome, so the user can return to the specify page and
            // choose another VM.
            this.mainWizard.CanSelectPreviousPage = true;
            WindowState = System.Windows.WindowState.Minimized;
            WindowState = System.Windows.WindowState.Normal;
        }

        private void OnRetryProcess(object sender, RoutedEventArgs e)
        {
            // Puts the page back into its running state, as PrepareSbxPage_Enter does, but without
            // calling PrepareSBX.
            this.PrepareSbxPage.Title = Strings.Wizard_Page_Title_PrepareSbxPage_Enter;
            this.mainWizard.CanCancel = true;
            this.mainWizard.CanSelectNextPage = false;
            this.mainWizard.CanSelectPreviousPage = false;
        }

        /// <summary>
        /// Cancel does one of several things by page: stop a running preparation, stop a running
        /// export, return home after a finished export, or close the window.
        /// </summary>
        private void mainWizard_Cancel(object sender, RoutedEventArgs e)
        {
            // On the prepare page a busy task is cancelled only after a Yes answer; a finished but
            // failed preparation closes the window, which leads into Window_Closing's own
            // confirmation for this page.
            if (this.mainWizard.CurrentPage == this.PrepareSbxPage)
            {
                if (this.ucPrepareVM.IsPrepareBusy)
                {
                    MessageBoxResult result = MessageBox.Show(String.Format("{0}{1}{1}{2}", Strings.Button_Cancel_Preparation_Msg, Environment.NewLine, Strings.Button_Cancel_Confirm), "Warning", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.No)
                    {
                        return;
                    }

                    this.ucPrepareVM.Cancel_Task();
                    this.mainWizard.CanCancel = false;
                }
                else if (!this.ucPrepareVM.IsPrepareSuccees)
                {
                    this.Close();
                }
                // When cloning fail, we need to roll back to specfiy vm page
                if (this.ucPrepareVM.IsProcessingVisable)
                {
                    this.mainWizard.CanCancel = false;
                    return;
                }
                return;
            }
            else if (this.mainWizard.CurrentPage == PrepareOVAPage && !mainWizard.CanFinish)
            {
                if (ucGenerateOVA.IsExportBusy)
                {
                    MessageBoxResult result = MessageBox.Show(String.Format("{0}{1}{1}{2}", Strings.Button_Cancel_Export_Msg, Environment.NewLine, Strings.Button_Cancel_Confirm), "Warning", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.No)
                    {
                        return;
                    }

                }
                ucGenerateOVA.Cancel_Task();
                mainWizard.CanCancel = false;
                return;
            }
            else if (this.mainWizard.CancelButtonContent.ToString().Trim() == Strings.Back_To_Home)
            {
                this.mainWizard.CurrentPage = this.IntroPage;
                return;
            }
            // Any other page, including a failed export after CanFinish is set, closes the window
            // and runs Window_Closing.
            this.Close();
        }

        private void ucPrepareVM_Cancel(object sender, RoutedEventArgs e)
        {
            // After a cancelled preparation the wizard returns to the specify page, whose Enter
            // handler reloads the control and re-enables Back.
            this.mainWizard.CurrentPage = this.SpecifyPage;
            this.mainWizard.CanCancel = false;
        }

        private void ucGenerateOVA_Cancel(object sender, RoutedEventArgs e)
        {
            // After a cancelled export the wizard returns to the export options page, whose Enter
            // handler resets its buttons and the temporary VM rule.
            this.mainWizard.CurrentPage = this.ExportOVAPage;
            this.mainWizard.CanCancel = false;
        }
        #endregion

        #region Events for Main Wizard
        private void mainWizard_Back(object sender, CancelRoutedEventArgs e)
        {
            // When the EULA is already accepted, Back from the detection page jumps straight to
            // the intro page; e.Cancel stops the wizard's own move to the EULA page, which would
            // override this.
            if (this.mainWizard.CurrentPage == this.NotDetectVBoxPage)
            {
                if (this.IsUELAAgreed)
                {
                    this.mainWizard.CurrentPage = this.IntroPage;
                    e.Cancel = true;
                }
            }
        }

        private void mainWizard_Next(object sender, CancelRoutedEventArgs e)
        {
            // The same skip forward: with the EULA accepted, Next on the intro page goes straight
            // to the detection page.
            if (this.mainWizard.CurrentPage == this.IntroPage)
            {

                if (this.IsUELAAgreed)
                {
                    this.mainWizard.CurrentPage = this.NotDetectVBoxPage;
                    e.Cancel = true;
                }
            }
            else if (this.mainWizard.CurrentPage == this.EULAPage)
            {
                // Accept the EULA
                if (!this.IsUELAAgreed)
                {
                    // Accepting writes an empty "Agreed" file; the writer is disposed at once, so
                    // only the file's existence matters.
                    using (File.CreateText("Agreed"))
                    {
                        this.IsUELAAgreed = true;
                    }
                }
            }
            else if (this.mainWizard.CurrentPage == this.PrepareSbxPage)
            {
                // Continuing without activation needs an explicit Yes; the dialog's default is No,
                // and No keeps the wizard on this page.
                if (!this.ucPrepareVM.IsActivationSuccess)
                {
                    MessageBoxResult result = MessageBox.Show(String.Format("{0}{1}{1}{2}", Strings.Button_NoActivated_Next_Msg, Environment.NewLine, Strings.Button_NoActivated_Continue_Msg), Strings.Wizard_Page_Title_PrepareSbxPage_ProductNotActivated, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
                    if (result == MessageBoxResult.No)
                    {
                        e.Cancel = true;
                    }
                }
                else if (ResultInfo.ProcessingResult.SbxResult.osCategory == SbxWizard.Libs.sandbox.Results.OSCategory.Windows)
                {
                    //Check if Windows VM has proxy
                    if (ResultInfo.ProcessingResult.SbxResult.IsSuccess && (!ResultInfo.ProcessingResult.SbxResult.Proxy.Valid))
                    {
                        MessageBoxResult result = MessageBox.Show(String.Format("{0}{1}{1}{2}", Strings.Error_Validataion_HasProxy, Environment.NewLine, Strings.Button_NoActivated_Continue_Msg), "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
                        if (result == MessageBoxResult.No)
                        {
                            e.Cancel = true;
                        }
                    }
                }
            }
        }
        #endregion

        #region Event for process close
        /// <summary>
        /// Shows a borderless modal dialog centred on this window. For example, with Left 100,
        /// Width 800 and a dialog Width of 400, Left = 100 + 400 - 200 = 300. ShowDialog blocks
        /// until the dialog closes.
        /// </summary>
        private void closeVM()
        {
            this.closeWindow = new CloseProcess();
            this.closeWindow.ucPrepareVM = this.ucPrepareVM;
            this.closeWindow.WindowStyle = WindowStyle.None;
            this.closeWindow.Top = this.Top + this.Height / 2 - closeWindow.Height / 2;
            this.closeWindow.Left = this.Left + this.Width / 2 - closeWindow.Width / 2;
            this.closeWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            this.closeWindow.ShowDialog();
        }

        /// <summary>
        /// The return value is used as e.Cancel: No returns true and keeps the window open; Yes
        /// runs closeVM modally and returns false, so closing goes on after the dialog ends.
        /// </summary>
        private bool notActivateClose()
        {
            MessageBoxResult result = MessageBox.Show(String.Format("{0}{1}{1}{2}", Strings.Button_Close_Msg_On_Not_Activate, Environment.NewLine, Strings.Button_Close_Confirm_On_Not_Activate)
                , "Warning", MessageBoxButton.YesNo
                , MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.No)
            {
                return true;
            }
            else
            {
                closeVM();
                return false;
            }
        }

        /// <summary>
        /// Closing is checked by page: on the prepare page an unfinished or failed preparation
        /// needs confirmation, and a prepared but not activated VM goes through notActivateClose.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.mainWizard.CurrentPage == this.PrepareSbxPage)
            {
                // Also runs after a preparation that has already failed, not only while it is
                // running; Yes calls Cancel_Task and lets the window close.
                if (!this.ucPrepareVM.IsPrepareSuccees)
                {
                    MessageBoxResult result = MessageBox.Show(String.Format("{0}{1}{1}{2}", Strings.Button_Close_Msg, Environment.NewLine, Strings.Button_Close_Confirm), "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                    if (result == MessageBoxResult.No)
                    {
                        e.Cancel = true;
                        return;
                    }
                    else
                    {
                        this.ucPrepareVM.Cancel_Task();
                    }
                }
                else
                {
                    if (!this.ucPrepareVM.IsActivationSuccess)
                    {
                        e.Cancel = notActivateClose();
                    }
                }

            }
            else if (this.mainWizard.CurrentPage == this.ExportOVAPage)
            {
                // Antivirus product still not be activate
                if (!this.ucPrepareVM.IsActivationSuccess)
                {
                    // The same activation check as on the prepare page, as the VM is already
                    // prepared once the export page is reached.
                    e.Cancel = notActivateClose();
                }
            }
            else if (this.mainWizard.CurrentPage == this.PrepareOVAPage && !this.mainWizard.CanFinish)
            {
                MessageBoxResult result = MessageBox.Show(String.Format("{0}{1}{1}{2}", Strings.Button_Close_Export_Msg, Environment.NewLine, Strings.Button_Close_Confirm), "Warning", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }

                this.ucGenerateOVA.Cancel_Task();
            }
        }
        #endregion

        #region DEBUG Events

        /// <summary>
        /// For UI test
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnWizardHelp(object sender, EventArgs e)
        {
            // The wizard help handler runs the export page test helper instead of showing help.
            this.TestExportOVAPage();
        }

        /// <summary>
        /// Opens a named VM through VBoxManage at a fixed install folder and resets its hardware
        /// spec through the anti-evasion helper; if an exception is thrown, its message stays in a
        /// local and nothing is shown.
        /// </summary>
        private void TestHWSpec()
        {
            string vmname = "01testw7";
            string vboxPath = @"C:\Program Files\Oracle\VirtualBox";
            VBoxManage vBoxManager = new VBoxManage(vboxPath);

            try
            {
                VM targetVM = new VM(vBoxManager, vmname);
                AnitEvasion anitEvasion = new AnitEvasion(targetVM);
                anitEvasion.resetHWSpec();
                MessageBox.Show("Finish");
            }

            catch (Exception ex)
            {
                string strerr = ex.Message;
            }
        }

        private void TestCPUBrand()
        {
            string vmname = "01testw7";
            string vboxPath = @"C:\Program Files\Oracle\VirtualBox";
            VBoxManage vBoxManager = new VBoxManage(vboxPath);

            try
            {
                VM targetVM = new VM(vBoxManager, vmname);
                // The brand string, with its leading spaces, is assigned to the VM and written by
                // applyCPUInfo.
                targetVM.cpuBrand = "              Intel(R) Pentium(R) 9 CPU 1500MHz";
                targetVM.applyCPUInfo();

            }

            catch (Exception ex)
            {
                string strerr = ex.Message;
            }
        }

        private void TestExportResult()
        {
            // Shows the export result view with a fixed error message without running an export,
            // by hiding the progress view and loading the result view by hand.
            CurrentMainWindow.mainWizard.CurrentPage = this.PrepareOVAPage;
            View.ResultInfo.ProcessingResult.SbxResult.ExportErrMsg = Strings.UC_ProcessingResult_Export_VBOX_E_IPRT_ERROR;
            this.ucGenerateOVA.ucProcessingOVA.Visibility = Visibility.Hidden;
            this.ucGenerateOVA.ucPrepareOVAResult.Visibility = Visibility.Visible;
            this.ucGenerateOVA.ucPrepareOVAResult.Result_Loaded();
        }

        private void TestPrepareResult()
        {
            // Does the same for the preparation result view on the prepare page.
            CurrentMainWindow.mainWizard.CurrentPage = this.PrepareSbxPage;
            View.ResultInfo.ProcessingResult.SbxResult.ExportErrMsg = "It is test error messages";
            this.ucPrepareVM.ucProcessingSBX.Visibility = Visibility.Hidden;
            this.ucPrepareVM.ucPrepareResult.Visibility = Visibility.Visible;
            this.ucPrepareVM.ucPrepareResult.Result_Loaded();
        }

        private void TestExportOVAPage()
        {
            // Fills sample result values (a non-ASCII temporary VM name and a Windows OS type)
            // that the export page reads.
            View.ResultInfo.ProcessingResult.SbxResult.TempVMName.Value = "中文";
            View.ResultInfo.ProcessingResult.SbxResult.OSType.Value = "Windows 7";
            View.ResultInfo.ProcessingResult.SbxResult.OSType.CheckedResult = true;

            // The first call only moves to the export page and returns; a call made while already
            // on that page writes the JSON sample below.
            if (CurrentMainWindow.mainWizard.CurrentPage != this.ExportOVAPage)
            {
                CurrentMainWindow.mainWizard.CurrentPage = this.ExportOVAPage;
                return;
            }
            string logName = @"d:/test.txt";
            // The log file is opened in append mode, so each run adds a line to it.
            using (FileStream fs = new FileStream(logName, FileMode.Append, FileAccess.Write))
            {
                string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name; string fileName = logName;
                // Reads the file's ACL from the open stream, adds a ReadData allow rule for the
                // current Windows user and writes the ACL back by path.
                System.Security.AccessControl.FileSecurity fSecurity = fs.GetAccessControl();
                fSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(user, System.Security.AccessControl.FileSystemRights.ReadData, System.Security.AccessControl.AccessControlType.Allow));
                File.SetAccessControl(fileName, fSecurity);

                using (StreamWriter swStream = new StreamWriter(fs, Encoding.UTF8))
                {
                    try
                    {
                        DDDImageInfo imgInfo = new DDDImageInfo();
                        imgInfo.guid = Guid.NewGuid().ToString();
                        imgInfo.created_by = "VAIPT";
                        //Use target ova name as image description
                        imgInfo.description = View.ResultInfo.ProcessingResult.SbxResult.TargetOVAName.Value;

                        // Serializes the image info with the data contract JSON serializer into
                        // memory, then decodes the bytes as UTF-8 and writes them as one line.
                        System.Runtime.Serialization.Json.DataContractJsonSerializer seri = new System.Runtime.Serialization.Json.DataContractJsonSerializer(imgInfo.GetType());
                        MemoryStream mStream = new System.IO.MemoryStream();
                        seri.WriteObject(mStream, imgInfo);
                        swStream.WriteLine(Encoding.UTF8.GetString(mStream.ToArray()));
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
            }
        }

        private void TestFileSecurity()
        {
            try
            {
                // Builds a Windows report over a fresh result set whose only value set here is the
                // temporary VM name "test", then logs the detail JSON.
                Libs.sandbox.Report report = new Libs.sandbox.WindowsReport();
                Libs.sandbox.Results _resxt = new Libs.sandbox.Results();
                Libs.sandbox.ResultReflection _reflection = new Libs.sandbox.ResultReflection(_resxt);
                _resxt.TempVMName.Value = "test";
                report.SbxResult = _resxt;
                string logContent = report.GenerateDetailDDDJson();
                _log.Debug("detail log: " + logContent);
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    // The string returned by GenerateDetailDDDJson is handed to the shell as the
                    // file to open; any failure is logged by its message only.
                    p.StartInfo.FileName = logContent;
                    p.StartInfo.UseShellExecute = true;
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

        }

        private void TestSerialPort()
        {
            try
            {
                VM tempVM = new VM();
                string serialfile = @"D:\Workspace\example_user\tool\bin\Debug\log\a.txt";
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream fileStream = new FileStream(serialfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader reader = new StreamReader(fileStream))
                    {
                        // Lines are split on Environment.NewLine only, so on Windows a file using
                        // bare "\n" endings yields a single element.
                        tempVM.VMOutputRawData = reader.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    }
                }

                // Reading these properties makes the VM parse the raw output assigned above; the
                // values are kept only in locals.
                var NetworkAdapterGUID = tempVM.NetworkAdapterGUID;
                var NetworkBinding = tempVM.NetworkBinding;
                var isBindSamba = tempVM.isBindSamba;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void TestExportOVA()
        {
            try
            {
                string vboxPath = @"C:\Program Files\Oracle\VirtualBox";
                VBoxManage vBoxManager = new VBoxManage(vboxPath);
                // Exports the VM named "fff" to a fixed OVA path through VBoxManage.
                vBoxManager.ExportOVA("fff", @"G:\1235.ova");
            }
            catch (Exception ex)
            {
                string errmsg = ex.Message;
                // The error is matched by substring, first against the object-not-found code and
                // then the file-error code; a message that matches neither is shown in full.
                if (ex.Message.Contains(VBoxError.VBOX_E_OBJECT_NOT_FOUND))
                {
                    MessageBox.Show(VBoxError.VBOX_E_OBJECT_NOT_FOUND);
                }
                else if (ex.Message.Contains(VBoxError.VBOX_E_FILE_ERROR))
                {
                    MessageBox.Show(VBoxError.VBOX_E_FILE_ERROR);
                }
                else
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void TestVMSettings()
        {
            foreach (VMSetting setting in VBoxSettings.ExpectWindowsVMSettings)
            {
            }
        }

        private string TestGBEncoding()
        {
            string srcStr1 = @"C:\Users\example_user\Desktop\temp\GB2312.txt";
            string[] lines = null;
            // The file is decoded with code page 936; the first line is then turned back into
            // those bytes, converted to UTF-8 and decoded again, so the returned string has the
            // same characters as that line.
            Encoding orign = Encoding.GetEncoding(936);
            Encoding toEncoding = Encoding.UTF8;
            Encoding defaultCode = Encoding.Default;
            using (FileStream fileStream = new System.IO.FileStream(srcStr1, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(fileStream, orign))
                {
                    lines = reader.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                }
            }

            // Indexing lines[0] is safe even for an empty file, since Split returns one empty
            // string for empty input.
            byte[] srcByes = orign.GetBytes(lines[0]);
            byte[] destBytes = Encoding.Convert(orign, toEncoding, srcByes);
            string des = toEncoding.GetString(destBytes);
            return des;
        }
        #endregion
    }
}
