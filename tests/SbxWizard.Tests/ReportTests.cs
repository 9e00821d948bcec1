using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Resources;
using Xunit;

namespace SbxWizard.Tests
{
    public class ReportTests
    {
        static string[] Header(Results r)
        {
            var ms = new MemoryStream();
            using (var sw = new StreamWriter(ms))
            {
                new WindowsReport(r).GenerateDetailReportHeader(sw);
            }
            return Encoding.UTF8.GetString(ms.ToArray()).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        [Fact]
        public void GenerateReport_KeepsTheOrderSkipsNullAndThrowsOnAnUnknownName()
        {
            var r = new Results();
            var report = new WindowsReport(r);

            Assert.Equal(new[] { r.BindSMB, r.OSBit }, report.GenerateReport(new List<string> { "BindSMB", "OSType", "OSBit" }));
            Assert.Throws<InvalidOperationException>(() => report.GenerateReport(new List<string> { "OSBit", "NoSuchRow" }));
        }

        [Theory]
        [InlineData(true, Results.MultiPartErrorReason.none, null)]
        [InlineData(false, Results.MultiPartErrorReason.none, "The disk is full.")]
        [InlineData(false, Results.MultiPartErrorReason.vmNotFound, "")]
        public void Header_ResultAndReasonRows(bool success, Results.MultiPartErrorReason multiPart, string reason)
        {
            var r = new Results("src", "src.ova", "vm1") { IsSuccess = success, MulitPartErrorType = multiPart, ErrMsg = "The disk is full." };
            if (reason == "") reason = string.Format(Strings.Error_VM_NotFound_Prefix, "vm1");
            var lines = Header(r);

            Assert.Contains(Strings.Report_Item_Result.PadRight(35) + (success ? Strings.Report_Item_Preparation_Success : Strings.Report_Item_Preparation_UnSuccess), lines);
            Assert.Equal(reason == null ? new string[0] : new[] { Strings.Report_Item_Error_Reason.PadRight(35) + reason },
                lines.Where(l => l.StartsWith(Strings.Report_Item_Error_Reason)).ToArray());
        }

        [Fact]
        public void Header_WideCharactersCountTwoColumns_LongValuesAreNotPadded()
        {
            var r = new Results("src", "src.ova", "中文");
            r.CurrentVMSettings.Add(new VMSetting { Label = "Description", Value = new string('中', 23), Validated = true });
            var lines = Header(r);

            Assert.Contains(lines, l => l.StartsWith(Strings.Report_Item_VM_Name.PadRight(35) + "中文(in VirtualBox)" + new string(' ', 26) + " -"));
            Assert.Contains("Description".PadRight(35) + new string('中', 23) + " - OK", lines);
        }
    }
}
