using SbxWizard.Resources;
using Xunit;
using static SbxWizard.Libs.sandbox.Results;

namespace SbxWizard.Tests
{
    public class ValidationTests
    {
        [Theory]
        [InlineData(Category.Hardware, "", "", null)]
        [InlineData(Category.OS, "cp936", "中文", "中文")]
        [InlineData(Category.Software | Category.OfficeApp, "cp1252", "中文", "??")]
        [InlineData(Category.Hardware, "cp1252", "中文", "中文")]
        [InlineData(Category.Software, "", "中文", "中文")]
        public void Value_NotCheckedText_SoftwareAndOSThroughTheGuestCodePage(Category category, string codePage, string value, string expected)
        {
            Validation.s_char_page = codePage;
            try
            {
                Assert.Equal(expected ?? "(" + Strings.Error_Validataion_NotChecked + ")", new Validation("x", category) { Value = value }.Value);
            }
            finally
            {
                Validation.s_char_page = string.Empty;
            }
        }

        [Theory]
        [InlineData(null, true, true, "m", null, Severity.SERIOUS, "")]
        [InlineData(true, true, true, "m", null, Severity.SERIOUS, " Skipped")]
        [InlineData(true, false, true, "m", null, Severity.SERIOUS, " OK")]
        [InlineData(true, false, false, "m", null, Severity.WARNING, "m")]
        [InlineData(true, false, false, "m", null, Severity.SERIOUS, " Error: m")]
        [InlineData(true, false, false, null, null, Severity.SERIOUS, " Installed")]
        [InlineData(false, false, true, "m", "e", Severity.SERIOUS, " Error:e")]
        [InlineData(false, false, true, " m", null, Severity.WARNING, " m")]
        [InlineData(false, false, true, "m", null, Severity.SERIOUS, " Error: m")]
        [InlineData(false, false, true, null, null, Severity.SERIOUS, null)]
        public void Message_FormsInOrder(bool? checkedResult, bool skipped, bool activation, string msg, string errMsg, Severity severity, string expected)
        {
            var v = new Validation("x", Category.Software, severity, errMsg)
            {
                CheckedResult = checkedResult, isSkipped = skipped, isActivation = activation, Msg = msg
            };
            Assert.Equal(expected ?? " " + Strings.Report_Item_Require_Fix, v.Message);
        }

        [Fact]
        public void Valid_FirstReadIsKept_UntilAssigned()
        {
            var v = new Validation("x", Category.System);
            Assert.False(v.Valid);
            v.CheckedResult = true;
            Assert.False(v.Valid);
            v.Valid = true;
            Assert.True(v.Valid);
            Assert.True(new Validation("x", Category.System) { CheckedResult = true }.Valid);
        }
    }
}
