using System;
using System.Collections.Generic;
using System.Linq;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Resources;
using Xunit;

namespace SbxWizard.Tests
{
    public class ResultsLinuxTests
    {
        // Output of the Linux validation tool on a good CentOS 7.8 guest.
        static readonly string[] Good =
        {
            "VAIPTSTART",
            "os-CentOS Linux release 7.8.2003 (Core):OK",
            "osbit-64",
            "systemSetting-Kdump:disabled",
            "systemSetting-NTP:active",
            "systemSetting-Grub Timeout:5",
            "systemSetting-OS Auto Update:disabled",
            "systemSetting-SELinux:Permissive",
            "systemSetting-SSHD:enabled",
            "package-yum-utils.noarch:OK:1.1.31-54.el7_8",
            "package-kernel-debuginfo.x86_64:OK:3.10.0-1127.el7",
            "VAIPTEND",
        };

        static Results Validate(bool expected, string[] drop, params string[] add)
        {
            var vm = new VM { VMOutputRawData = Good.Where(l => !drop.Any(l.StartsWith)).Concat(add).ToArray() };
            var r = new Results();
            // ProcessorLinux marks SSHD before validateVM; the validation leaves it unchecked.
            r.SSHD.Value = "on";
            r.SSHD.CheckedResult = true;
            Assert.Equal(expected, r.ValidateLinuxSandbox(vm));
            return r;
        }

        [Theory]
        [InlineData("os-CentOS Linux release 7.8.2003 (Core):OK", true)]
        [InlineData("os-Ubuntu 20.04.6 LTS:OK", true)]
        [InlineData("os-Ubuntu 22.04.3 LTS:OK", false)]
        [InlineData("os-CentOS Linux release 7.8.2003 (Core):Fail", false)]
        public void OSType_NeedsAListedDistributionAndOk(string line, bool valid)
        {
            Assert.Equal(valid, Results.getValidatedLinuxOSType(new List<string> { line }).Valid);
        }

        [Theory]
        [InlineData("osbit-64", true)]
        [InlineData("osbit-32", false)]
        public void OSBit_Needs64(string line, bool valid)
        {
            var bit = Results.getValidatedLinuxOSBit(line);
            Assert.Equal(line.Substring(6), bit.Value);
            Assert.Equal(valid, bit.Valid);
        }

        [Theory]
        [InlineData("Red Hat Enterprise Linux Server release 7.9 (Maipo)", "U5ExdtIZoCVQ/00XVrDw+A==")]
        [InlineData("Red Hat Enterprise Linux release 8.3 (Ootpa)", "LDGCHUHQCKL+OJIQH7P1/Q==")]
        [InlineData("Debian GNU/Linux 11 (bullseye)", "")]
        public void IsoMd5_OfTheMatchingDistribution(string os, string md5)
        {
            Assert.Equal(md5, Results.getMatchedISOMD5(os));
        }

        [Theory]
        [InlineData("CentOS Linux release 7.8.2003 (Core)", "Enforcing", null, false)]
        [InlineData("CentOS Linux release 7.8.2003 (Core)", "Disabled", "No", true)]
        [InlineData("Red Hat Enterprise Linux Server release 7.9 (Maipo)", "Permissive", "No", false)]
        [InlineData("Red Hat Enterprise Linux Server release 7.9 (Maipo)", "Permissive", "Yes", true)]
        public void SystemSettings_SELinuxAndRedHatRegistration(string os, string selinux, string registered, bool valid)
        {
            var add = new List<string> { "os-" + os + ":OK", "systemSetting-SELinux:" + selinux };
            if (registered != null) add.Add("systemSetting-Registration:" + registered);
            var r = Validate(valid, new[] { "os-", "systemSetting-SELinux" }, add.ToArray());

            Assert.Equal(valid, r.LinuxSystemSettings.Valid);
            Assert.Equal(valid ? "" : string.Format(Strings.UC_ProcessingResult_Invalidated_Items_Error, Strings.Report_Item_Linux_System_Settings), r.ValidationErrMessage);
        }

        [Fact]
        public void Packages_PercentDecoded_DbgsymCountsAsDebugInfo()
        {
            var r = Validate(false, new[] { "os-", "package-" }, "os-Ubuntu 20.04.6 LTS:OK",
                "package-openssh-server%3Aamd64:OK:1%3A8.2p1-4ubuntu0.9",
                "package-linux-image-5.4.0-150-generic-dbgsym:Newest:");
            var ssh = r.requiredPackagesValidations[0];

            Assert.Equal("openssh-server:amd64", ssh.Label);
            Assert.Equal("1:8.2p1-4ubuntu0.9", ssh.Value);
            Assert.Equal(Strings.Report_Item_Not_Found, r.requiredPackagesValidations[1].Value);
            Assert.True(r.LinuxRegularPackages.Valid);
            Assert.False(r.LinuxDebugInfoPackages.Valid);
            Assert.Equal(string.Format(Strings.UC_ProcessingResult_Invalidated_Items_Error, Strings.Report_Item_Linux_DebugInfo_Packages), r.ValidationErrMessage);
        }

        [Fact]
        public void SettingMissingFromTheOutput_Throws()
        {
            var ex = Assert.Throws<Exception>(() => Validate(false, new[] { "systemSetting-NTP" }));
            Assert.Contains("NTP", ex.Message);
        }

        [Fact]
        public void EveryFailure_JoinedInOneMessage()
        {
            var r = Validate(false, new[] { "os-", "osbit-", "systemSetting-SELinux", "package-" },
                "os-CentOS Linux release 7.9.2009 (Core):OK", "osbit-32", "systemSetting-SELinux:Enforcing",
                "package-yum-utils.noarch:Newest:", "package-kernel-debuginfo.x86_64:Newest:");

            Assert.Equal(Strings.UC_ProcessingSBX_Unsupported_Linux_Version, r.OSType.Msg);
            Assert.Equal(Strings.UC_ProcessingSBX_Incompatible_OS_Bit_Error + string.Format(Strings.UC_ProcessingResult_Invalidated_Items_Error,
                string.Join(", ", Strings.Report_SW_Linux, Strings.Report_Item_Linux_System_Settings, Strings.Report_Item_Linux_Regular_Packages, Strings.Report_Item_Linux_DebugInfo_Packages)),
                r.ValidationErrMessage);
        }
    }
}
