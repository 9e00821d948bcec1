/*
 * Writes the plain-text detail report for a Windows image. After the shared header from the base
 * class it adds one applications section: the OS type, the detected office suites and their parts,
 * then four fixed software rows. Which office rows appear depends on the installation case. They
 * are read through reflection from properties named by joining OfficeConsts prefixes and versions.
 */
using SbxWizard.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SbxWizard.Libs.sandbox
{
    public class WindowsReport : Report
    {
        public WindowsReport() { }
        public WindowsReport(Results SbxResult) : base(SbxResult) { }

        public override string GenerateDetailReport()
        {
            string reportPath = GetReportPath();
            // Shorter than the Linux separator, and it must be set before the header is written.
            separatorLine = "---------------------------------------------------------------------------------------------------------------";

            // Delete the file if it exists.
            if (File.Exists(reportPath))
            {
                // Deleting first lets the Append mode start from an empty file.
                File.Delete(reportPath);
            }

            using (FileStream fs = new FileStream(reportPath, FileMode.Append, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // Read access is granted before anything is written. The header comes next, so
                    // this section follows the hardware rows.
                    MakeFileAccessible(fs, reportPath);
                    GenerateDetailReportHeader(sw);

                    string slistFormatString = "{0}{1} -{2}";
                    int slistItemLen = 35;
                    int slistValLen = 45;
                    sw.WriteLine(Strings.Report_Item_Win_App);
                    sw.WriteLine(separatorLine);
                    sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.OSType.Label, slistItemLen), TanslateCharWidth(SbxResult.OSType.Value, slistValLen), SbxResult.OSType.Message));

                    // When any Office version was found, the Office label stands alone as a
                    // heading and the per-version rows below carry the details. Otherwise the
                    // label gets a full row, with its message only if the check produced a result.
                    if (SbxResult.Office.Valid || OfficeConsts.getOneAppInstalledVers(SbxResult).Any())
                    {
                        sw.WriteLine(String.Format(SbxResult.Office.Label));
                    }
                    else if (SbxResult.Office.CheckedResult != null)
                    {
                        sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.Office.Label, slistItemLen), TanslateCharWidth(SbxResult.Office.Value, slistValLen), SbxResult.Office.Message));
                    }
                    else
                    {
                        sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.Office.Label, slistItemLen), TanslateCharWidth(SbxResult.Office.Value, slistValLen), ""));
                    }

                    // MS parts are listed for the All and MSOnly cases and WPS parts for All and
                    // WPSOnly, so All prints both groups.
                    if (SbxResult.OfficeInstallType == Results.OfficeInstallCase.All || SbxResult.OfficeInstallType == Results.OfficeInstallCase.MSOnly)
                    {
                        List<string> msCompoents = new List<string>() { OfficeConsts.MSExcel, OfficeConsts.MSPpt, OfficeConsts.MSWord, OfficeConsts.MSPub};
                        foreach(string officeVersion in OfficeConsts.officeVers)
                        {
                            // For version "2016" this reads MSOffice2016; a version whose check
                            // did not pass is skipped with all its parts.
                            Results.Validation officeAppValidation  = (Results.Validation)typeof(Results).GetProperty(OfficeConsts.MSOffice + officeVersion).GetValue(SbxResult, null);
                            if(officeAppValidation.Valid)
                            {
                                // Only the first component row of a version shows the indented
                                // version label. Later rows get an empty label padded to 35
                                // columns so their values stay aligned. For 2016 this gives rows
                                // from MSExcel2016, MSPpt2016, MSWord2016 and MSPub2016, with "
                                // 2016" on the first row only.
                                string showName = "  " + officeVersion;
                                foreach(string msCompoent in msCompoents)
                                {
                                    Results.Validation msCompoentValidation = (Results.Validation)typeof(Results).GetProperty(msCompoent + officeVersion).GetValue(SbxResult, null);
                                    sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(showName, slistItemLen), TanslateCharWidth(msCompoentValidation.Value, slistValLen), msCompoentValidation.Message));
                                    showName = "";
                                }
                            }
                        }
                    }

                    if (SbxResult.OfficeInstallType == Results.OfficeInstallCase.All || SbxResult.OfficeInstallType == Results.OfficeInstallCase.WPSOnly)
                    {
                        // The three WPS rows are written together only when the WPSWps check
                        // produced a result; the other two checks are not tested on their own.
                        if (SbxResult.WPSWps.CheckedResult != null)
                        {
                            sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth("  Kingsoft Writer", slistItemLen), TanslateCharWidth(SbxResult.WPSWps.Value, slistValLen), SbxResult.WPSWps.Message));
                            sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth("  Kingsoft Presentation", slistItemLen), TanslateCharWidth(SbxResult.WPSWpp.Value, slistValLen), SbxResult.WPSWpp.Message));
                            sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth("  Kingsoft Spreadsheets", slistItemLen), TanslateCharWidth(SbxResult.WPSEt.Value, slistValLen), SbxResult.WPSEt.Message));
                        }
                    }

                    // These four rows are written in every case, after any office rows.
                    sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.DotNet.Label, slistItemLen), TanslateCharWidth(SbxResult.DotNet.Value, slistValLen), SbxResult.DotNet.Message));
                    sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.Browser.Label, slistItemLen), TanslateCharWidth(SbxResult.Browser.Value, slistValLen), SbxResult.Browser.Message));
                    sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.AdobeFlash.Label, slistItemLen), TanslateCharWidth(SbxResult.AdobeFlash.Value, slistValLen), SbxResult.AdobeFlash.Message));
                    sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.AdobeReader.Label, slistItemLen), TanslateCharWidth(SbxResult.AdobeReader.Value, slistValLen), SbxResult.AdobeReader.Message));
                }
            }
            return reportPath;
        }
    }
}
