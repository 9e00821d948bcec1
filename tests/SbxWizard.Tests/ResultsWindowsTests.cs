using System.Linq;
using System.Runtime.Serialization;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Resources;
using Xunit;
using static SbxWizard.Libs.sandbox.Results;

namespace SbxWizard.Tests
{
    public class ResultsWindowsTests
    {
        const string Nic = "{4D36E972-E325-11CE-BFC1-08002BE10318}";

        // Serial-port output of the validation tool on a good Windows 10 guest with Office 2016.
        static readonly string[] Good =
        {
            "start-prerequisites",
            "os-Microsoft Windows 10 Pro:OK",
            "osbit-64",
            "dftBrowser-IE",
            "    GUID             : " + Nic,
            @"    Bind    REG_MULTI_SZ    \Device\" + Nic + @"\0\Device\NdisWanIp",
            "officeApp-Microsoft Office Professional Plus 2016:OK",
            "officeApp-Microsoft Word 2016:OK",
            "officeApp-Office:OK",
            "officeApp-Microsoft:OK",
            "officeApp-Kingsoft:Fail",
            "software-Proxy:OK",
            "software-Internet Explorer 11:OK",
            "software-Adobe Reader DC:OK",
            "software-Microsoft .Net Framework 4.8:OK",
            "EnableFlashService",
            "finish-optimize ",
        };

        // The good output without the lines starting with drop, plus the added lines. WindowsVM's
        // licence reading needs only the output, so its VirtualBox-bound constructor is bypassed.
        static VM Guest(string drop, params string[] add)
        {
            var vm = (VM)FormatterServices.GetUninitializedObject(typeof(WindowsVM));
            vm.VMOutputRawData = Good.Where(l => drop == null || !l.StartsWith(drop)).Concat(add).ToArray();
            return vm;
        }

        // OSType as ProcessingSBX sets it for a Windows guest before the processor runs.
        static Results Validated(VM vm, bool expected)
        {
            var r = new Results();
            r.OSType = new Validation(Strings.Report_SW_Windows, Category.OS, Severity.SERIOUS);
            Assert.Equal(expected, r.ValidateSandbox(vm));
            return r;
        }

        [Theory]
        [InlineData("OK", "OK", "Fail", OfficeInstallCase.MSOnly, true)]
        [InlineData("OK", "OK", "OK", OfficeInstallCase.All, true)]
        [InlineData("OK", "Fail", "OK", OfficeInstallCase.WPSOnly, true)]
        [InlineData("Fail", "Fail", "Fail", OfficeInstallCase.MSOnly, false)]
        public void OfficeSuites_DecideInstallTypeAndValidity(string office, string ms, string wps, OfficeInstallCase type, bool valid)
        {
            var r = Validated(Guest("officeApp-", "officeApp-Microsoft Office Professional Plus 2016:" + ms,
                "officeApp-Office:" + office, "officeApp-Microsoft:" + ms, "officeApp-Kingsoft:" + wps), valid);

            Assert.Equal(type, r.OfficeInstallType);
            Assert.Equal(ms == "OK" ? "Office 2016" : "Office", r.Office.Value);
            Assert.Equal(valid ? "" : Strings.Error_Validation_Office_Not_Install_Prefix, r.ValidationErrMessage);
        }

        [Fact]
        public void OSLine_PassingShowsInstalled_FailingNamesTheSystem()
        {
            Assert.Equal(" Installed", Validated(Guest(null), true).OSType.Message);

            var r = Validated(Guest("os-", "os-Microsoft Windows Vista Business:Fail"), false);
            Assert.Equal(string.Format(Strings.Report_Item_Invalidate, Strings.Report_SW_Windows, "Microsoft Windows Vista Business", null), r.ValidationErrMessage);
        }

        [Fact]
        public void SmbNotBoundToTheNic_Fails()
        {
            var r = Validated(Guest("    Bind", @"    Bind    REG_MULTI_SZ    \Device\NdisWanIp"), false);

            Assert.Equal("Disabled", r.BindSMB.Value);
            Assert.Equal(Strings.Error_Validataion_NoBindSMB, r.ValidationErrMessage);
        }

        [Fact]
        public void Retry_AfterBindingSmb_Passes()
        {
            var r = Validated(Guest("    Bind", @"    Bind    REG_MULTI_SZ    \Device\NdisWanIp"), false);

            Assert.True(r.ValidateSandbox(Guest(null)));
        }

        [Theory]
        [InlineData("software-Microsoft .Net", "software-.Net Framework_Check:.Net Framework 3.5 or above is needed.", true)]
        [InlineData("software-Adobe Reader", "software-Adobe Reader_Check:Adobe Reader 7.0 or above is needed.", false)]
        public void MissingSoftware_BlocksOnlyWhenSerious(string drop, string line, bool serious)
        {
            var r = Validated(Guest(drop, line), !serious);
            var row = serious ? r.DotNet : r.AdobeReader;

            Assert.False(row.Valid);
            Assert.Equal(Strings.Report_Item_Not_Found, row.Value);
            Assert.Equal(" " + (serious ? Strings.Error_Validataion_NoDotNET : Strings.Error_Validataion_NoAdobe), row.Msg);
            Assert.Equal(serious ? string.Format(Strings.Report_Item_Invalidate, r.DotNet.Label, Strings.Report_Item_Not_Found.ToLower(), Strings.Error_Validataion_NoDotNET) : "", r.ValidationErrMessage);
        }

        [Fact]
        public void ProxySet_TurnsInternetExplorerIntoAWarning()
        {
            var r = Validated(Guest("software-", "software-Proxy:Fail", "software-Internet Explorer 11:OK"), true);

            Assert.False(r.Browser.Valid);
            Assert.Equal(Severity.WARNING, r.Browser.Severity);
            Assert.Equal(string.Format(Strings.Report_Item_Invalidate, r.Browser.Label, "Internet Explorer 11", Strings.Error_Validataion_HasProxy), r.ValidationErrMessage);
        }

        [Theory]
        [InlineData("EnableFlashService", true, Severity.SERIOUS)]
        [InlineData("FlashEnableFail", false, Severity.SERIOUS)]
        [InlineData(null, true, Severity.WARNING)]
        public void FlashState_OnlyFalseBlocks(string marker, bool valid, Severity severity)
        {
            var r = Validated(marker == null ? Guest("EnableFlashService") : Guest("EnableFlashService", marker), valid);

            Assert.Equal(severity, r.AdobeFlash.Severity);
            Assert.Equal(valid ? "" : string.Format(Strings.Error_Validation_Is_Not_Install, "Adobe Flash"), r.ValidationErrMessage);
        }

        [Theory]
        [InlineData(new[] { "bitlocker-enabled" }, "Enabled", false, true)]
        [InlineData(new string[0], "Unknown", false, true)]
        [InlineData(new[] { "bitlocker-enabled", "bitlocker-disabled" }, "Disabled", true, true)]
        [InlineData(new[] { "bitlocker-unsupported" }, "Unsupported", true, false)]
        public void Precheck_BitLockerStates(string[] lines, string status, bool passes, bool supported)
        {
            var r = new Results();
            var vm = new VM { VMOutputRawData = new[] { "PRECHECKSTART" }.Concat(lines).Concat(new[] { "DETACHPRECHECK" }).ToArray() };

            Assert.Equal(passes, r.PrecheckSandbox(vm));
            Assert.Equal(status, r.BitLocker.Value);
            Assert.Equal(supported, r.IsSupportBitLocker);
            Assert.Equal(status == "Enabled" ? Strings.Error_Precheck_BitLocker_Enabled : status == "Unknown" ? Strings.Error_Precheck_BitLocker_Unknown : null, r.BitLocker.Msg);
            Assert.Equal(passes ? null : Strings.UC_ProcessingResult_BitLockerFailed, r.ValidationErrMessage);
        }

        [Theory]
        [InlineData("Licensed", "---LICENSED---", true)]
        [InlineData("Notification", "---LICENSED---", false)]
        [InlineData("Licensed", "---NOTIFICATIONS---", false)]
        public void Activation_OSAndOfficeLicences(string os, string office, bool passes)
        {
            var vm = Guest(null, "ACTSTART", "License Status: " + os, "office2016-LICENSE STATUS:  " + office, "ACTEND");
            var r = Validated(vm, true);
            string notActivated = " Error: " + Strings.Report_Product_Not_Activated;

            Assert.Equal(passes, r.CheckSandboxActivation(vm));
            Assert.Equal(os == "Licensed" ? " OK" : notActivated, r.OSType.Message);
            Assert.Equal(office == "---LICENSED---" ? " OK" : notActivated, r.MSWord2016.Message);
            Assert.Equal(office == "---LICENSED---", r.Office.CheckedResult);
        }

        [Fact]
        public void Activation_UnlicensedOffice_Skips2007_ChecksEachVersionIncluding365()
        {
            var vm = Guest("officeApp-Microsoft Office", "officeApp-Microsoft Office Enterprise 2007:OK",
                "officeApp-Microsoft Office Professional Plus 2016:OK", "officeApp-Microsoft 365 Apps for enterprise:OK",
                "License Status: Licensed", "office2016-LICENSE STATUS:  ---OOB_GRACE---", "office365-LICENSE STATUS:  ---LICENSED---");
            var r = Validated(vm, true);

            Assert.False(r.CheckSandboxActivation(vm));
            Assert.Equal(" Installed", r.MSOffice2007.Message);
            Assert.Equal(" Error: " + Strings.Report_Product_Not_Activated, r.MSOffice2016.Message);
            Assert.Equal(" OK", r.MSOffice365.Message);
        }

        [Theory]
        [InlineData("Notification", "---LICENSED---")]
        [InlineData("Licensed", "---OOB_GRACE---")]
        public void SkipActivation_DowngradesOnlyTheUnlicensedRows(string os, string office)
        {
            var vm = Guest(null, "License Status: " + os, "office2016-LICENSE STATUS:  " + office);
            var r = Validated(vm, true);

            Assert.True(r.SkipSandboxActionCheck(vm));
            Assert.Equal(os == "Licensed" ? Severity.SERIOUS : Severity.WARNING, r.OSType.Severity);
            Assert.Equal(office == "---LICENSED---" ? Severity.SERIOUS : Severity.WARNING, r.Office.Severity);
            Assert.Equal(office == "---LICENSED---", r.Office.CheckedResult);
        }
    }
}
