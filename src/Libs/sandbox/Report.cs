/*
 * Shared base for the reports built from one Results object. It supplies the log folder and report
 * path, width padding that counts non-ASCII characters as two columns, a read-access grant on new
 * files, the common header and a JSON image description. A subclass sets separatorLine and opens
 * the file. It then calls MakeFileAccessible and GenerateDetailReportHeader and writes its own
 * sections to the same writer.
 */
using SbxWizard.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace SbxWizard.Libs.sandbox
{
    /// <summary>
    /// Base for the text and JSON reports built from one Results object; subclasses set separatorLine
    /// and write their sections after the shared header.
    /// </summary>
    public abstract class Report
    {
        /// <summary>
        /// Every report method reads from this object, so it must be set, by constructor or setter,
        /// before any of them is called.
        /// </summary>
        public Results SbxResult { get; set; }
        public Report() { }
        public Report(Results SbxResult)
        {
            this.SbxResult = SbxResult;
        }

        /// <summary>
        /// The base class leaves this null; each GenerateDetailReport assigns its own value before
        /// writing.
        /// </summary>
        protected string separatorLine;
        public abstract string GenerateDetailReport();

        /// <summary>
        /// Resolved against the current working directory on every access, and the folder is
        /// created if missing, so callers can write into it at once.
        /// </summary>
        public static string LogPath
        {
            get
            {
                string currentDirectory = Directory.GetCurrentDirectory();
                string logPath = Path.Combine(currentDirectory, "log");
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                return logPath;
            }
        }

        /// <summary>
        /// Returns the Validation properties named in order, in that order, and skips those whose
        /// value is null. Single throws if a name matches no public property. A name repeated in
        /// order is added again each time it appears.
        /// </summary>
        public List<Results.Validation> GenerateReport(List<string> order)
        {
            List<Results.Validation> results = new List<Results.Validation>();

            var propertyInfo = SbxResult.GetType().GetProperties().Where(pi => order.Contains(pi.Name)).ToArray();

            foreach (string name in order)
            {
                var prop = propertyInfo.Single(pi => pi.Name == name).GetValue(SbxResult, null);
                if (prop != null)
                {
                    results.Add((Results.Validation)prop);
                }
            }

            return results;
        }

        /// <summary>
        /// Counts display columns: each char above 127 takes two and any other char takes one. For
        /// "Ab中" the count is 1 + 1 + 2 = 4.
        /// </summary>
        private int StringNonAsciiLength(string str)
        {
            int cnt = 0;
            for (int i = 0; i < str.Length; i++)
            {
                char a = str[i];
                //Non-ASCII character counts as double width
                if (a > 127)
                {
                    cnt += 2;
                }
                else
                {
                    cnt += 1;
                }
            }
            return cnt;
        }

        /// <summary>
        /// Pads str with spaces up to width display columns; str must not be null. With "Ab中" and
        /// width 6 it adds 6 - 4 = 2 spaces. A string already as wide as width or wider comes back
        /// unchanged and pushes the next column to the right.
        /// </summary>
        protected string TanslateCharWidth(string str, int width)
        {
            if (width <= StringNonAsciiLength(str)) return str;
            return str + new string(' ', width - this.StringNonAsciiLength(str));
        }

        public string GetReportPath()
        {
            // Named after the temporary VM name, so all reports for the same VM name share one
            // file, which GenerateDetailReport deletes and rewrites.
            return Path.Combine(LogPath, SbxResult.TempVMName.Value + ".txt");
        }

        protected void MakeFileAccessible(FileStream aFile, string reportPath)
        {
            // Allow the file to be viewed.
            FileSecurity fsec = aFile.GetAccessControl();
            // The rule grants ReadData to the Windows account running the process and is written
            // back by path while the stream is already open.
            string username = WindowsIdentity.GetCurrent().Name;
            fsec.AddAccessRule(new FileSystemAccessRule(username,FileSystemRights.ReadData, AccessControlType.Allow));
            File.SetAccessControl(reportPath, fsec);
        }

        /// <summary>
        /// Writes the title, overview and hardware sections. separatorLine must be set by the caller
        /// first, otherwise WriteLine(null) writes only an empty line where the separator should
        /// be.
        /// </summary>
        public void GenerateDetailReportHeader(StreamWriter sw)
        {
            sw.WriteLine(separatorLine);
            sw.WriteLine(String.Format("{0}(TM) Virtual Analyzer Image Preparation Tool", Strings.CompanyName));
            sw.WriteLine(Strings.Report_Item_Detailed_Log);
            sw.WriteLine(separatorLine);
            sw.WriteLine(Environment.NewLine);

            string headerFormatString = "{0}{1}";
            int itemLen = 35;
            int valLen = 45;

            sw.WriteLine(Strings.Report_Item_Overview);
            sw.WriteLine(separatorLine);
            // The result row shows success or failure text; a failed run adds an error-reason row
            // below it.
            sw.WriteLine(String.Format(headerFormatString, TanslateCharWidth(Strings.Report_Item_Result, itemLen), SbxResult.IsSuccess ? Strings.Report_Item_Preparation_Success : Strings.Report_Item_Preparation_UnSuccess));
            if (!SbxResult.IsSuccess)
            {
                // A multi-part error shows only ErrMsgPrefix as its reason; otherwise the full
                // ErrMsg is shown.
                if (SbxResult.IsMultiPartError)
                {
                    sw.WriteLine(String.Format(headerFormatString, TanslateCharWidth(Strings.Report_Item_Error_Reason, itemLen), SbxResult.ErrMsgPrefix));
                }
                else
                {
                    sw.WriteLine(String.Format(headerFormatString, TanslateCharWidth(Strings.Report_Item_Error_Reason, itemLen), SbxResult.ErrMsg));
                }
            }
            sw.WriteLine(String.Format(headerFormatString, TanslateCharWidth(SbxResult.Completed.Label, itemLen), SbxResult.Completed.Value));
            string vmNameFormatString = "{0}{1} -{2}";
            // The value column appends a fixed hypervisor note to the VM name. The third column
            // shows OK or the needs-fix text, depending on TempVMName.Valid.
            sw.WriteLine(String.Format(vmNameFormatString, TanslateCharWidth(Strings.Report_Item_VM_Name, itemLen), TanslateCharWidth(SbxResult.TempVMName.Value + "(in VirtualBox)", valLen), (SbxResult.TempVMName.Valid ? " OK" : Strings.Report_Item_Require_Fix)));
            sw.WriteLine(Environment.NewLine);

            string slistFormatString = "{0}{1} -{2}";
            int slistItemLen = 35;
            int slistValLen = 45;
            sw.WriteLine(Strings.Report_Item_HW);
            sw.WriteLine(separatorLine);

            foreach (var vmset in SbxResult.CurrentVMSettings)
            {
                // One row per current VM setting, marked OK or Fail from its Validated flag.
                sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(vmset.Label, slistItemLen), TanslateCharWidth(vmset.Value, slistValLen), (vmset.Validated ? " OK" : " Fail")));
            }
            // For IDE, CD-ROM and disk, the value column stays blank when the device was found and
            // shows the not-found text otherwise. The message goes in the third column.
            sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.IDE.Label, slistItemLen), TanslateCharWidth(SbxResult.IDE.Valid ? string.Empty : Strings.Report_Item_Not_Found, slistValLen), SbxResult.IDE.Message));
            sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.CDROM.Label, slistItemLen), TanslateCharWidth(SbxResult.CDROM.Valid ? string.Empty : Strings.Report_Item_Not_Found, slistValLen), SbxResult.CDROM.Message));
            sw.WriteLine(String.Format(slistFormatString, TanslateCharWidth(SbxResult.DISK.Label, slistItemLen), TanslateCharWidth(SbxResult.DISK.Valid ? string.Empty : Strings.Report_Item_Not_Found, slistValLen), SbxResult.DISK.Message));
            sw.WriteLine(Environment.NewLine);
        }

        public string GenerateDetailDDDJson()
        {
            // Named after the image GUID rather than the VM name used by the text report.
            string sFilePath = Path.Combine(LogPath, SbxResult.DDDImageGUID + ".json");
            string username = WindowsIdentity.GetCurrent().Name;
            ResultReflection resultReflection = new ResultReflection(this.SbxResult);

            if (File.Exists(sFilePath))
            {
                // Deleting first makes the Append mode start from an empty file.
                File.Delete(sFilePath);
            }

            using (FileStream fs = new FileStream(sFilePath, FileMode.Append, FileAccess.Write))
            {
                FileSecurity fsec = fs.GetAccessControl();     // Allow the file to be viewed.
                fsec.AddAccessRule(new FileSystemAccessRule(username, FileSystemRights.ReadData, AccessControlType.Allow));
                File.SetAccessControl(sFilePath, fsec);

                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    try
                    {
                        DDDImageInfo imageInfo = new DDDImageInfo();
                        imageInfo.guid = this.SbxResult.DDDImageGUID;
                        imageInfo.os_type = this.SbxResult.OSType.Value;
                        imageInfo.apps = new List<string>();
                        // Only Windows images list applications, namely the values of every
                        // software validation that passed. Other images keep an empty list and get
                        // os_id "1" instead of "0".
                        if (this.SbxResult.osCategory == Results.OSCategory.Windows)
                        {
                            imageInfo.apps = resultReflection.AllSoftwares.Where(v => v.Valid).Select(v => v.Value).ToList();
                            imageInfo.os_id = "0";
                        }
                        else
                        {
                            imageInfo.os_id = "1";
                        }
                        // Falls back to "32" when the bitness check did not pass.
                        imageInfo.bit_length = this.SbxResult.OSBit.Valid ? this.SbxResult.OSBit.Value : "32";
                        imageInfo.created_by = "VAIPT";
                        imageInfo.description = string.Empty;

                        // The object is serialized to memory first and then written through the
                        // UTF-8 writer as one line.
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(imageInfo.GetType());
                        MemoryStream jsonStream = new MemoryStream();
                        serializer.WriteObject(jsonStream, imageInfo);
                        sw.WriteLine(Encoding.UTF8.GetString(jsonStream.ToArray()));
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }

            return sFilePath;
        }
    }
}
