/*
 * Writes the plain-text detail report for a Linux image. It recreates the file named after the
 * temporary VM, grants the current user read access and writes the shared header from the base
 * class. It then writes two fixed-width sections, system settings and packages. Each row holds a
 * label, a value and a message, padded with TanslateCharWidth so the columns line up.
 */
using System;
using System.IO;
using System.Linq;

namespace SbxWizard.Libs.sandbox
{
    public class LinuxReport : Report
    {
        public LinuxReport() { }
        public LinuxReport(Results SbxResult) : base(SbxResult) { }

        public override string GenerateDetailReport()
        {
            string reportPath = GetReportPath();
            // Must be set before GenerateDetailReportHeader runs, because the header draws the
            // same separator.
            separatorLine = "--------------------------------------------------------------------------------------------------------------------------------";

            // Delete the file if it exists.
            if (File.Exists(reportPath))
            {
                // Deleting first means the Append mode below starts an empty file instead of
                // adding to an old report.
                File.Delete(reportPath);
            }

            using (FileStream fs = new FileStream(reportPath, FileMode.Append, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    MakeFileAccessible(fs, reportPath);
                    GenerateDetailReportHeader(sw);

                    string slistFormatString = "{0}{1} -{2}";
                    int slistItemLen = 35;
                    int slistValLen = 45;
                    sw.WriteLine("3. " + Resources.Strings.Report_Item_Linux_System_Settings);
                    sw.WriteLine(separatorLine);

                    // Required settings are listed before optional ones, each list in its own
                    // order.
                    foreach (var validation in SbxResult.requiredSystemSettingsValidations.Concat(SbxResult.optionalSystemSettingsValidations))
                    {
                        sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(validation.Label, slistItemLen), TanslateCharWidth(validation.Value, slistValLen), validation.Message));
                    }
                    sw.WriteLine(Environment.NewLine);

                    string slistPackageFormatString = "{0}{1} -{2}";
                    // The package section uses wider 50-column fields than the settings section,
                    // so its rows do not align with the rows above.
                    int slistItemPackageLen = 50;
                    int slistValPackageLen = 50;
                    sw.WriteLine("4." + Resources.Strings.Report_Item_Linux_Package);
                    sw.WriteLine(separatorLine);
                    // The OS type row always heads the package section, ahead of the required
                    // packages.
                    sw.WriteLine(String.Format(slistPackageFormatString, TanslateCharWidth(SbxResult.OSType.Label, slistItemPackageLen), TanslateCharWidth(SbxResult.OSType.Value, slistValPackageLen), SbxResult.OSType.Message));

                    foreach (var validation in SbxResult.requiredPackagesValidations)
                    {
                        sw.WriteLine(String.Format(slistPackageFormatString, TanslateCharWidth(validation.Label, slistItemPackageLen), TanslateCharWidth(validation.Value, slistValPackageLen), validation.Message));
                    }
                }
            }
            return reportPath;
        }
    }
}
