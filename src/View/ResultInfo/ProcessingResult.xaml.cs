/*
 * Shows the outcome of a sandbox preparation or export run in a WPF user control, reading
 * everything from the static Results object SbxResult that all instances share. The host sets
 * CurrentType and then calls AlertPage_Loaded, RecoverPage_Loaded or Result_Loaded to choose the
 * status image, message text and button visibility. Result_Loaded ends by calling GenReport, which
 * fills gridResult with one label/value row per report item produced by a WindowsReport or
 * LinuxReport. The Loaded handler adjusts the retry and support-guide buttons again when WPF
 * raises Loaded. Button handlers raise RetryToProcess or Complete for the host, set flags on
 * SbxResult, or open the support guide or detail report through the shell.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using log4net;
using System.Windows.Documents;
using SbxWizard.Libs.sandbox;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using SbxWizard.Libs.interfaces;
using SbxWizard.Resources;



namespace SbxWizard.View.ResultInfo
{
    public partial class ProcessingResult : UserControl
    {
        /// <summary>
        /// Logger keyed to the declaring type; it receives the debug dump of each shown report item
        /// and the messages of exceptions caught when launching the guide or report.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so every ProcessingResult and any code using ProcessingResult.SbxResult see one
        /// object. This control mostly reads it, but it also writes a default ErrMsg, the picked
        /// centosISOPath and the skip/reset activation flags.
        /// </summary>
        public static Results SbxResult = new Results();

        private ResultType currenttype;

        /// <summary>
        /// Replaced each time generateSelectISOComponenet runs, so it refers to the most recently
        /// built ISO picker; btBrowseISO_Click writes the chosen file path into it.
        /// </summary>
        private Label labelSelectISO;

        /// <summary>
        /// Only Linux results touch the support-guide button. For Windows or any other category the
        /// call does nothing, and the button keeps its earlier visibility.
        /// </summary>
        private void changeSupportGuideVisibility(Visibility v)
        {
            if (SbxResult.osCategory == Results.OSCategory.Linux)
            {
                btSupportGuide.Visibility = v;
            }

        }

        /// <summary>
        /// Must be set before Result_Loaded is called or the control loads, because OnLoaded,
        /// Result_Loaded and GenReport all branch on it.
        /// </summary>
        public ResultType CurrentType
        {
            get { return currenttype; }
            set { currenttype = value; }
        }

        public enum ResultType
        {
            SandboxResult,
            ExportResult
        }

        /// <summary>
        /// Initializes a new instance of the ProcessingResult class.
        /// </summary>
        public ProcessingResult()
        {
            InitializeComponent();
            // OnLoaded runs whenever WPF raises Loaded, and it overwrites the retry and
            // support-guide visibility that Result_Loaded set earlier for the same buttons.
            this.Loaded += OnLoaded;
        }

        /// <summary>
        /// Raised by the retry, skip-license and reset buttons. Each handler checks for subscribers
        /// first, so without one these buttons do nothing.
        /// </summary>
        public event RoutedEventHandler RetryToProcess;

        /// <summary>
        /// A failed sandbox run gets visible retry and (on Linux) support-guide buttons. A
        /// successful sandbox run leaves them as they are, and an export result hides both.
        /// </summary>
        public void OnLoaded(object sender, RoutedEventArgs e)
        {
            switch (CurrentType)
            {
                case ResultType.SandboxResult:
                    if (!SbxResult.IsSuccess)
                    {
                        changeSupportGuideVisibility(Visibility.Visible);
                        btRetry.Visibility = Visibility.Visible;
                    }
                    break;

                case ResultType.ExportResult:
                    changeSupportGuideVisibility(Visibility.Hidden);
                    btRetry.Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// Warning state for a successful run whose activation failed: report button and result
        /// grid are hidden, while retry and support guide keep their current visibility.
        /// </summary>
        public void AlertPage_Loaded()
        {
            imStatus.Source = new BitmapImage(new Uri("/images/warning.png", UriKind.Relative));
            tbSatus.Text = Strings.UC_ProcessingResult_ProcessingSuccess_NotActivated_Alert;
            btReport.Visibility = System.Windows.Visibility.Hidden;
            resultScroller.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Success state after recover activation: every action button and the result grid are
        /// hidden, so only the image and message remain.
        /// </summary>
        public void RecoverPage_Loaded()
        {
            imStatus.Source = new BitmapImage(new Uri("/images/ok.png", UriKind.Relative));
            tbSatus.Text = Strings.UC_ProcessingResult_ProcessingSuccess_RecoverActivated;
            btReport.Visibility = System.Windows.Visibility.Hidden;
            changeSupportGuideVisibility(Visibility.Hidden);
            btRetry.Visibility = System.Windows.Visibility.Hidden;
            resultScroller.Visibility = System.Windows.Visibility.Hidden;
        }
                    

        public void Result_Loaded()
        {
            // These three settings reset the page to a known state, and the branches below then
            // narrow it.
            btReport.Visibility = Visibility.Visible;
            resultScroller.Visibility = Visibility.Visible;
            btHowtoActivate.Visibility = Visibility.Hidden;
            switch (CurrentType)
            {

                case ResultType.SandboxResult:


                    // For sandbox results, IsPrepareActionFinish alone decides whether the report
                    // button shows, overriding the Visible set above.
                    if (!SbxResult.IsPrepareActionFinish)
                    {
                        btReport.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        btReport.Visibility = Visibility.Visible;
                    }

                    if (!SbxResult.IsSuccess)
                    {
                        imStatus.Source = new BitmapImage(new Uri("/images/fail.png", UriKind.Relative));
                        // Failure text is chosen by priority, and only the first match applies: an
                        // invalid OVA on import (its Value as status, its Msg in tbErrMsg), then a
                        // VM settings error, then an Office failure, then the generic prefix
                        // followed by ErrMsg.
                        if (SbxResult.CurrentAction == PrepareAction.IMPORT && !SbxResult.VBoxOVA.Valid)
                        {
                            tbSatus.Text = SbxResult.VBoxOVA.Value;
                            tbErrMsg.Text = SbxResult.VBoxOVA.Msg;
                            tbErrMsg.Visibility = System.Windows.Visibility.Visible;
                        }
                        else if (SbxResult.IsVMSettingError)
                        {
                            tbSatus.Text = Strings.UC_ProcessingResult_ProcessingFaild_Message;
                            tbErrMsg.Visibility = System.Windows.Visibility.Hidden;

                            // Gives later readers of SbxResult.ErrMsg some text; the status line
                            // itself shows the generic failure message.
                            if (SbxResult.ErrMsg == null)
                            {
                                SbxResult.ErrMsg = Strings.Error_Validation_Invalidated_VM;
                            }
                        }
                        else if (!SbxResult.IsOfficeSuccess)
                        {
                            tbSatus.Text = string.Format("{0} {1}", Strings.Error_Validation_Office_Not_Install_Prefix,
                                Strings.Error_Validation_Office_Not_Install_Suffix);
                        }
                        else
                        {
                            // When ErrMsg is null, string.Format inserts an empty string, so the
                            // status ends with the prefix and a trailing space.
                            tbSatus.Text = string.Format("{0} {1}", Strings.UC_ProcessingResult_Processing_Unable_Continue, SbxResult.ErrMsg);
                        }

                        // Collapsed rather than Hidden when the prepare action did not finish, so
                        // the buttons take no layout space.
                        if (SbxResult.IsPrepareActionFinish)
                        {
                            changeSupportGuideVisibility(Visibility.Visible);
                            btRetry.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            changeSupportGuideVisibility(Visibility.Collapsed);
                            btRetry.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        // On success, a Windows run without activation shows a warning with the
                        // activation help button. Otherwise a non-empty ErrMsg shows a warning,
                        // and only with neither does the page show plain success.
                        if ((SbxResult.osCategory == Results.OSCategory.Windows) && !SbxResult.IsActivationSuccess)
                        {
                            imStatus.Source = new BitmapImage(new Uri("/images/warning.png", UriKind.Relative));
                            tbSatus.Text = Strings.UC_ProcessingResult_ProcessingSuccess_NotActivated;
                            // Copies this control's own Visibility, so retry is shown whenever the
                            // control itself is visible.
                            btRetry.Visibility = this.Visibility;
                            tbErrMsg.Visibility = System.Windows.Visibility.Hidden;
                            btHowtoActivate.Visibility = Visibility.Visible;
                        }
                        else if (!string.IsNullOrEmpty(SbxResult.ErrMsg))
                        {
                            imStatus.Source = new BitmapImage(new Uri("/images/warning.png", UriKind.Relative));
                            tbSatus.Text = string.Format("{0} {1}", Strings.UC_ProcessingResult_Processing_Unable_Continue, SbxResult.ErrMsg);
                            btRetry.Visibility = this.Visibility;
                            changeSupportGuideVisibility(this.Visibility);
                            tbErrMsg.Visibility = System.Windows.Visibility.Hidden;
                        }
                        else
                        {
                            imStatus.Source = new BitmapImage(new Uri("/images/ok.png", UriKind.Relative));
                            tbSatus.Text = Strings.UC_ProcessingResult_ProcessingSuccess_Message;
                            changeSupportGuideVisibility(Visibility.Collapsed);
                            btRetry.Visibility = Visibility.Collapsed;
                            tbErrMsg.Visibility = System.Windows.Visibility.Hidden;
                        }
                    }

                    break;

                case ResultType.ExportResult:
                    // Export results never offer the report button, whatever IsPrepareActionFinish
                    // says.
                    btReport.Visibility = Visibility.Hidden;
                    if (SbxResult.IsExportSuccess)
                    {
                        imStatus.Source = new BitmapImage(new Uri("/images/ok.png", UriKind.Relative));
                        tbSatus.Text = Strings.UC_ProcessingResult_ExportSuccess_Message;
                    }
                    else
                    {
                        imStatus.Source = new BitmapImage(new Uri("/images/fail.png", UriKind.Relative));
                        // ExportErrMsg takes precedence over the generic export-failure text.
                        // ErrMsg, if present, goes into tbErrMsg, whose visibility this branch
                        // leaves unchanged.
                        if (string.IsNullOrEmpty(SbxResult.ExportErrMsg))
                        {
                            tbSatus.Text = Strings.UC_ProcessingResult_ExportFaild_Message;
                        }
                        else
                        {
                            tbSatus.Text = SbxResult.ExportErrMsg;
                        }
                        if (!string.IsNullOrEmpty(SbxResult.ErrMsg))
                        {
                            tbErrMsg.Text = SbxResult.ErrMsg;
                        }
                    }
                    break;
            }
            // Runs for both result types and every outcome, after the status area is set.
            GenReport();
        }

        /// <summary>
        /// Builds the key list for the current OS and result type, asks the OS-specific report for
        /// validation items, and lays them out as label/value rows in gridResult.
        /// </summary>
        private void GenReport()
        {
            // Any category other than Windows or Linux leaves report null.
            Report report = null;
            if (SbxResult.osCategory == Results.OSCategory.Windows)
            {
                report = new WindowsReport(SbxResult);
            }
            else if (SbxResult.osCategory == Results.OSCategory.Linux)
            {
                report = new LinuxReport(SbxResult);
            }

            // clean grid
            gridResult.Children.Clear();
            // Rows and columns are cleared along with children, so repeated calls don't pile up
            // definitions.
            gridResult.RowDefinitions.Clear();
            gridResult.ColumnDefinitions.Clear();

            // Base keys are common to both OS categories. OS keys are appended, then keys that do
            // not apply to the result type are removed. Example: a Windows sandbox result without
            // BitLocker has 6 + 5 = 11 keys, minus TargetOVAName and TargetVMName, giving 9.
            var reportItems = new List<string>() { "SourceOVAName", "SourceVMName", "TargetOVAName", "TargetVMName", "OSType", "VMsettings" };
            if (SbxResult.osCategory == Results.OSCategory.Linux)
            {
                reportItems = reportItems.Concat(new List<string>() { "LinuxSystemSettings", "LinuxRegularPackages", "LinuxDebugInfoPackages" }).ToList();
            }
            else if (SbxResult.osCategory == Results.OSCategory.Windows)
            {
                if (SbxResult.IsSupportBitLocker)
                {
                    reportItems = reportItems.Concat(new List<string>() { "BitLocker" }).ToList();
                }
                reportItems = reportItems.Concat(new List<string>() { "Browser", "Office", "AdobeReader", "AdobeFlash", "DotNet" }).ToList();
            }

            if (CurrentType == ResultType.ExportResult)
            {
                reportItems.Remove("SourceOVAName");
            }
            else if (CurrentType == ResultType.SandboxResult)
            {
                reportItems.Remove("TargetOVAName");
                reportItems.Remove("TargetVMName");
            }

            // report is null when the run failed before the OS was known: the page keeps the
            // message set above and shows no rows.
            if (report == null)
            {
                // Leaves the grid empty; GenerateDetailReport is also skipped.
                return;
            }
            // Count is read once below and raised by one when an extra row is inserted for the ISO
            // picker.
            var generateReport = report.GenerateReport(reportItems);

            // Column 0 is sized to its widest label, and the second column keeps the default star
            // width, taking the rest.
            ColumnDefinition c0 = new ColumnDefinition();
            c0.Width = GridLength.Auto;
            gridResult.ColumnDefinitions.Add(c0);
            gridResult.ColumnDefinitions.Add(new ColumnDefinition());

            int reportCount = generateReport.Count;
            // i is the grid row and j is the item index. They advance together except when the ISO
            // picker inserts a row: i then gains one extra step and reportCount one more, so j
            // still reaches the last item. Example with 3 items and the picker at item 0: item 0
            // uses rows 0–1, items 1 and 2 use rows 2 and 3, and the loop stops at i=4, j=3.
            for (int i = 0, j = 0; i < reportCount; i++, j++)
            {
                Results.Validation item = generateReport[j];
                // A row is added for every item, even one that is skipped, so a skipped item
                // leaves an empty row and row numbers stay aligned with i.
                gridResult.RowDefinitions.Add(new RowDefinition());
                // An item is skipped only when its _value is empty and its severity is INFO.
                if (!string.IsNullOrEmpty(item._value) || item.Severity != Results.Severity.INFO)
                {
                    Label lb = new Label();
                    TextBlock row = new TextBlock();
                    row.TextWrapping = TextWrapping.Wrap;
                    lb.Content = item.Label + ":";
                    lb.SetValue(Grid.RowProperty, i);
                    lb.SetValue(Grid.ColumnProperty, 0);
                    row.VerticalAlignment = VerticalAlignment.Center;
                    Thickness m = row.Margin;
                    m.Left = 10;
                    row.Margin = m;
                    row.SetValue(Grid.RowProperty, i);
                    row.SetValue(Grid.ColumnProperty, 1);

                    _log.Debug("-----------------------------------");
                    _log.Debug("item Label: " + item.Label);
                    _log.Debug("item value: " + item.Value);
                    _log.Debug("item _value: " + item._value);
                    _log.Debug("item Severity: " + item.Severity);
                    _log.Debug("item Msg: " + item.Msg);
                    _log.Debug("item is valid: " + item.Valid);
                    _log.Debug("-----------------------------------");
                    // Shows Value, while the filter and the message colour test _value; both are
                    // logged above.
                    Run value = new Run(item.Value);
                    row.Inlines.Add(value);

                    // The message is appended unless the item is both valid and an activation
                    // item.
                    if (!(item.Valid && item.isActivation))
                    {
                        if (!string.IsNullOrEmpty(item.Msg))
                        {
                            Run msg = new Run(" (" + item.Msg.Trim() + ")");
                            // Colour rules: gray when _value is empty, red for SERIOUS, gray for
                            // WARNING; any other severity keeps the default foreground.
                            if (string.IsNullOrEmpty(item._value))
                            {
                                msg.Foreground = new SolidColorBrush(Colors.Gray);
                            }
                            else if (item.Severity == Results.Severity.SERIOUS)
                            {
                                msg.Foreground = new SolidColorBrush(Colors.Red);
                            }
                            else if (item.Severity == Results.Severity.WARNING)
                            {
                                msg.Foreground = new SolidColorBrush(Colors.Gray);
                            }
                            row.Inlines.Add(msg);
                        }
                    }

                    gridResult.Children.Add(lb);

                    // Reference comparison against SbxResult.LinuxRegularPackages. When that check
                    // failed, the ISO picker takes the item's row beside its label, and the value
                    // text moves to a new row below in column 1.
                    if (item == SbxResult.LinuxRegularPackages && SbxResult.LinuxRegularPackages.CheckedResult==false)
                    {
                        DockPanel panel = generateSelectISOComponenet();
                        panel.SetValue(Grid.RowProperty, i);
                        panel.SetValue(Grid.ColumnProperty, 1);
                        gridResult.Children.Add(panel);
                        gridResult.RowDefinitions.Add(new RowDefinition());
                        i++;
                        reportCount++;
                        row.SetValue(Grid.RowProperty, i);
                        row.SetValue(Grid.ColumnProperty, 1);
                    }

                    gridResult.Children.Add(row);
                }
            }
            // Called only after the grid is built; its return value, if any, is not used here.
            report.GenerateDetailReport();
        }

        /// <summary>
        /// Builds a Browse button docked right and a bordered path label. The button is added
        /// first, so with LastChildFill the border, added last, fills the remaining width.
        /// </summary>
        private DockPanel generateSelectISOComponenet()
        {
            DockPanel parent = new DockPanel();
            parent.LastChildFill = true;
            parent.Margin = new Thickness() { Top = 0, Bottom = 0, Left = 10, Right = 0 };

            Border border = new Border();
            border.BorderBrush = Brushes.Gray;
            border.BorderThickness = new Thickness() { Top = 1, Bottom = 1, Left = 1, Right = 0 };

            labelSelectISO = new Label();
            // Alpha 0 makes this background fully transparent.
            labelSelectISO.Background = new SolidColorBrush(Color.FromArgb(0x00, 0xe0, 0xe0, 0xe0));
            labelSelectISO.Content = string.Empty;
            labelSelectISO.VerticalContentAlignment = VerticalAlignment.Center;
            border.Child = labelSelectISO;

            Button button = new Button();
            button.Content = Strings.UC_Button_Browse;
            button.Padding = new Thickness(5);
            button.Click += new RoutedEventHandler(btBrowseISO_Click);

            DockPanel.SetDock(border, Dock.Left);
            DockPanel.SetDock(button, Dock.Right);

            parent.Children.Add(button);
            parent.Children.Add(border);

            return parent;
        }

        public event RoutedEventHandler Complete;

        /// <summary>
        /// Nothing changes unless the dialog returns true. Then the path is shown in the label,
        /// stored trimmed in SbxResult.centosISOPath, and Complete is raised so the host can
        /// continue.
        /// </summary>
        private void btBrowseISO_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.DefaultExt = ".iso";
            dlg.Filter = "Open Disk Image Files (*.iso)|*.iso";

            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                labelSelectISO.Content = dlg.FileName;
                SbxResult.centosISOPath = dlg.FileName.Trim();

                if (Complete != null)
                {
                    Complete(this, new RoutedEventArgs());
                }
            }
        }

        private void btHowtoActivate_Click(object sender, RoutedEventArgs e)
        {
            // Information-only dialog with an OK button; the returned result is not examined.
            MessageBoxResult mr = MessageBox.Show(Strings.Prepare_Activate_Step_one 
                + System.Environment.NewLine + Strings.Prepare_Activate_Step_two 
                + System.Environment.NewLine + Strings.Prepare_Activate_Step_three, Strings.Wizard_Page_How_To_Activate, MessageBoxButton.OK);
        }
        private void btRetry_Click(object sender, RoutedEventArgs e)
        {
            if (RetryToProcess != null)
            {
                RetryToProcess(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// The flag is set only when a retry subscriber exists, and then retry is raised; the host
        /// reads IsSkipActivation from the shared SbxResult.
        /// </summary>
        private void btSkipLicense_Click(object sender, RoutedEventArgs e)
        {
            if (RetryToProcess != null)
            {
                SbxResult.IsSkipActivation = true;
                RetryToProcess(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Same pattern as skip-license, but it sets IsResetActivation before raising the retry.
        /// </summary>
        private void btResetHwEvasion_Click(object sender, RoutedEventArgs e)
        {
            if (RetryToProcess != null)
            {
                SbxResult.IsResetActivation = true;
                RetryToProcess(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// UseShellExecute hands the localized URL to the shell's default handler. Any failure is
        /// logged by message and not rethrown.
        /// </summary>
        private void btGuide_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Process p = new Process())
                {
                    string url = Strings.UC_ProcessingResult_ViewSupportGuide_URL;
                    _log.Debug("Support Guide url: " + url);
                    p.StartInfo.FileName = url;
                    p.StartInfo.UseShellExecute = true;
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Creates the OS-specific report without results, assigns the shared SbxResult, and opens
        /// the path from GetReportPath with its default shell application. Any exception is logged
        /// by message only.
        /// </summary>
        private void btReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Report report = null;
                if (SbxResult.osCategory == Results.OSCategory.Windows)
                {
                    report = new WindowsReport();
                }
                else if (SbxResult.osCategory == Results.OSCategory.Linux)
                {
                    report = new LinuxReport();
                }
               
                report.SbxResult = SbxResult;

                string reportPath = report.GetReportPath();

                _log.Debug("detail log: " + reportPath);
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = reportPath;
                    p.StartInfo.UseShellExecute = true;
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }

}
