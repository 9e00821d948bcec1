using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox;
using SbxWizard.Resources;
using Xunit;

namespace SbxWizard.Tests
{
    /// <summary>
    /// One test per job of shared/JOBS.md, through the classes the wizard joins for it, with the VirtualBox stand-in
    /// as host. No WPF type loads under Mono, so the views and ProcessingSBX/ProcessorBase are left out.
    /// </summary>
    public class JobTests : Host
    {
        const string MachineId = "5b1e2c3d-0a4f-4e6b-9c7d-1e2f3a4b5c6d";
        const string HardwareId = "9f8e7d6c-5b4a-4392-8170-6f5e4d3c2b1a";

        // An .ova as VirtualBox writes one: a ustar archive of the .ovf (one element a line) and then its disk.
        string MakeOva(string osType)
        {
            string ovf = string.Join("\n",
                "<?xml version=\"1.0\"?>",
                "<Envelope ovf:version=\"1.0\" xmlns=\"http://schemas.dmtf.org/ovf/envelope/1\" xmlns:ovf=\"http://schemas.dmtf.org/ovf/envelope/1\" xmlns:vbox=\"http://www.virtualbox.org/ovf/machine\">",
                "<References><File ovf:id=\"file1\" ovf:href=\"guest-disk001.vmdk\"/></References>",
                "<DiskSection><Disk ovf:diskId=\"vmdisk1\" ovf:fileRef=\"file1\"/></DiskSection>",
                "<VirtualSystem ovf:id=\"guest\">",
                "<OperatingSystemSection ovf:id=\"1\">",
                "<vbox:OSType ovf:required=\"false\">" + osType + "</vbox:OSType>",
                "</OperatingSystemSection>",
                "<vbox:Machine ovf:required=\"false\" version=\"1.19-windows\" uuid=\"{" + MachineId + "}\" name=\"guest\" OSType=\"" + osType + "\">",
                "<Hardware uuid=\"{" + HardwareId + "}\"/>",
                "</vbox:Machine>",
                "</VirtualSystem>",
                "</Envelope>");
            string ova = Path.Combine(Home, "guest.ova");
            using (var o = File.Create(ova))
            {
                TarEntry(o, "guest.ovf", Encoding.UTF8.GetBytes(ovf));
                TarEntry(o, "guest-disk001.vmdk", new byte[4096]);
                o.Write(new byte[1024], 0, 1024);
            }
            return ova;
        }

        internal static void TarEntry(Stream o, string name, byte[] data)
        {
            var h = new byte[512];
            Encoding.ASCII.GetBytes(name).CopyTo(h, 0);
            Encoding.ASCII.GetBytes(Convert.ToString(data.Length, 8).PadLeft(11, '0')).CopyTo(h, 124);
            h[156] = (byte)'0';
            Encoding.ASCII.GetBytes("ustar").CopyTo(h, 257);
            o.Write(h, 0, 512);
            o.Write(data, 0, data.Length);
            o.Write(new byte[512], 0, (512 - data.Length % 512) % 512);
        }

        string Imported(string osType = "Windows10_64")
        {
            VBox.ImportOVA(MakeOva(osType));
            return VBox.TempVMGuid;
        }

        // A clone or import is named VATool-<time of the call>, on a 24-hour clock.
        static void AssertNamedNow(string name, DateTime before)
        {
            Assert.InRange(DateTime.ParseExact(name.Substring(7), "yyyyMMddHHmmss", null), before.AddSeconds(-1), DateTime.Now);
        }

        // The guest tools write to the serial port, which VirtualBox saves to the VM's output file.
        static void GuestWrites(VM vm, params string[] lines)
        {
            File.AppendAllLines(vm.SerialOuputFile, lines);
            vm.refreshVMOutput();
        }

        [Fact]
        public void HostCheck_ReadsTheVersion()
        {
            Assert.Equal("7.0.14", VBox.Version);
        }

        [Fact]
        public void PrepareFromOva_ImportsAVirtualBoxOvaAsAValidSandboxCandidate()
        {
            string ova = MakeOva("Windows10_64");
            var file = new OVA(ova);
            file.Parse();
            Assert.True(file.IsVboxOVA);
            Assert.Equal(MachineId, file.OvaMachineUuid);
            Assert.Equal(HardwareId, file.OvaHardwareUuid);

            DateTime before = DateTime.Now;
            VBox.ImportOVA(ova);
            string name = VBox.TempVMGuid;
            AssertNamedNow(name, before);
            Assert.Contains(name, VBox.ListVMs);

            VBox.ShowVMInfo(name);
            Assert.True(WindowsVM.recognize(VM.retrieveOSType(VBox.DicVMInfo)));
            var vm = new WindowsVM(VBox, name);
            Assert.Equal(HardwareId, vm.HardwareUUID);
            Assert.True(vm.hasIDE && vm.hasVMDK && vm.hasOneNic && vm.hasCDROM);
            Assert.Equal(NETWROKTYPE.NAT, vm.networkType);

            // VM_Init cannot run here: its applyVMSetting reads the WPF VboxDetection.IsEnableVT, and no WPF loads
            // under Mono. The machine id step before it runs: a fresh id, the VM registered again.
            string oldId = vm.MachineUUID;
            var vbox = new XmlDocument();
            vm.applyMachineuuid(ref vbox);
            Assert.NotEqual(oldId, vm.MachineUUID);
            Assert.Contains(name, VBox.ListVMs);
        }

        [Fact]
        public void TargetChoiceThenClone_TheListedVMIsClonedWithItsHardwareIdentity()
        {
            // The target is chosen from the list of registered VMs (VBoxManageTests covers how names are listed).
            VBox.ModifyVMName(Imported(), "Win 10 Pro");
            string chosen = VBox.ListVMs.Single();
            var source = new VM(VBox, chosen);

            DateTime before = DateTime.Now;
            VBox.CloneVM(chosen);
            AssertNamedNow(VBox.TempVMGuid, before);
            var clone = new VM(VBox, VBox.TempVMGuid);
            Assert.NotEqual(source.MachineUUID, clone.MachineUUID);
            Assert.Equal(Path.GetDirectoryName(clone.CfgFile), Path.GetDirectoryName(clone.VMDKFileList.Single()));

            clone.HardwareUUID = source.HardwareUUID;
            clone.applyHWuuid();
            Assert.Equal("\"" + HardwareId + "\"", clone.VMInfo[VM.HARDWAREUUID]);
        }

        [Fact]
        public void WindowsGuest_PassesPrecheckAndValidation_NotActivated()
        {
            string name = Imported();
            var vm = new WindowsVM(VBox, name) { SerialOuputFile = new Serialport(name).SpecifiedOuputFileLocation };
            var r = new Results { OSType = new Results.Validation(Strings.Report_SW_Windows, Results.Category.OS, Results.Severity.SERIOUS) };
            try
            {
                vm.AttachSerialPort();
                vm.refreshInfo();
                Assert.Equal("\"file," + vm.SerialOuputFile + "\"", vm.VMInfo["uartmode1"]);

                GuestWrites(vm, "PRECHECKSTART", "bitlocker-disabled", "DETACHPRECHECK");
                Assert.True(r.PrecheckSandbox(vm));

                GuestWrites(vm, "start-prerequisites", "os-Microsoft Windows 10 Pro:OK", "osbit-64", "dftBrowser-IE",
                    "officeApp-Microsoft Office Professional Plus 2016:OK", "officeApp-Microsoft Word 2016:OK", "officeApp-Office:OK",
                    "officeApp-Microsoft:OK", "officeApp-Kingsoft:Fail", "software-Microsoft .Net Framework 4.8:OK",
                    "software-Adobe Reader DC:OK", "EnableFlashService", "finish-optimize ");
                Assert.True(r.ValidateSandbox(vm));

                // The activation run starts on an emptied output file; CheckSandboxActivation names the OS from its os- line.
                vm.AttachSerialPort();
                GuestWrites(vm, "ACTSTART", "os-Microsoft Windows 10 Pro:OK", "License Status: Notification",
                    "office2016-LICENSE STATUS:  ---LICENSED---", "ACTEND");
                Assert.False(r.CheckSandboxActivation(vm));
                Assert.Equal(" Error: " + Strings.Report_Product_Not_Activated, r.OSType.Message);
                Assert.Equal(" OK", r.MSWord2016.Message);
            }
            finally
            {
                File.Delete(vm.SerialOuputFile);
            }
        }

        [Fact]
        public void WindowsGuest_ToolWaitEndsAtTheEndMarkerOrAPendingCancel()
        {
            string name = Imported();
            var vm = new WindowsVM(VBox, name) { SerialOuputFile = new Serialport(name).SpecifiedOuputFileLocation, ISOFile = Path.Combine(Home, "act.iso") };
            File.WriteAllText(vm.ISOFile, "");
            try
            {
                File.WriteAllLines(vm.SerialOuputFile, new[] { "ACTSTART", "ACTEND" });
                vm.VM_ActChk(60);
                Assert.True(vm.isRunning());

                // The tool has started and not ended: only a cancel, set while the wait polls, can end it before 60 s.
                File.WriteAllLines(vm.SerialOuputFile, new[] { "ACTSTART" });
                var cancel = System.Threading.Tasks.Task.Delay(8000).ContinueWith(t => VBoxAPI.IsCancel = true);
                Assert.Throws<SbxWizard.Libs.virtualbox.VBoxExcepstion.VBoxCancelException>(() => vm.VM_ActChk(60));
                cancel.Wait();
            }
            finally
            {
                VBoxAPI.IsCancel = false;
                File.Delete(vm.SerialOuputFile);
            }
        }

        [Fact]
        public void LinuxGuest_RecognizedFromTheVMsType_ThenValidated()
        {
            string name = Imported("Ubuntu_64");
            VBox.ShowVMInfo(name);
            string osType = VM.retrieveOSType(VBox.DicVMInfo);
            Assert.False(WindowsVM.recognize(osType));
            Assert.True(LinuxVM.recognize(osType) && LinuxVM.support(osType));
            Assert.True(LinuxVM.recognize("debian (64-bit)") && !LinuxVM.support("debian (64-bit)"));

            var vm = new LinuxVM(VBox, name);
            vm.VMOutputRawData = new[] { "VAIPTSTART", "os-Ubuntu 20.04.6 LTS:OK", "osbit-64", "systemSetting-Kdump:disabled",
                "systemSetting-NTP:active", "systemSetting-Grub Timeout:5", "systemSetting-OS Auto Update:disabled",
                "systemSetting-SELinux:Disabled", "systemSetting-SSHD:enabled", "package-openssh-server%3Aamd64:OK:1%3A8.2p1-4ubuntu0.9",
                "package-linux-image-5.4.0-150-generic-dbgsym:OK:5.4.0-150.167",
                "VAIPTEND" };
            var r = new Results();
            r.SSHD.Value = "on";
            r.SSHD.CheckedResult = true;
            Assert.True(r.ValidateLinuxSandbox(vm));
        }

        [Fact]
        public void AntiEvasion_AppliesTheHardwareSpecAndResetsIt()
        {
            const string brand = "Intel(R) Xeon(R) Platinum 8259CL CPU @ 2.50GHz ";
            var vm = new WindowsVM(VBox, Imported()) { VMOutputRawData = new[] { "@CPU_Brand: \"" + brand + "\"" } };
            var spec = new HWspec(vm);
            Func<string[]> extradata = () =>
            {
                VBox.Run(null, VBox.CommandPath, "getextradata", vm.VMName, "enumerate");
                return VBox.OutTextCollection.Where(l => l != "").ToArray();
            };
            // The brand leaves that applyCPUInfo sets (VMTests covers their contents).
            Func<int> brandLeaves = () =>
            {
                vm.refreshInfo();
                return VBox.OutTextCollection.Count(l => l.StartsWith("cpuid=8000000"));
            };

            new AnitEvasion(vm).applyHWSpec();
            Assert.Equal(spec.HWItems.Select(i => string.Format("Key: VBoxInternal/Devices/{0}/0/Config/{1}, Value: {2}", i.Device, i.Name, i.Value)), extradata());
            Assert.Equal(3, brandLeaves());
            Assert.Equal("\"001B2145A3C7\"", vm.VMInfo["macaddress1"]);

            new AnitEvasion(vm).resetHWSpec();
            Assert.Empty(extradata());
            Assert.Equal(0, brandLeaves());

            // The pre-hardening snapshot, which a reset restores, is taken on a VM with no snapshot yet.
            Assert.True(vm.takeSnapshot("vaipthwchanged"));
            Assert.Equal("vaipthwchanged", vm.CurrentSnapshotName);
        }

        [Fact]
        public void Export_WritesAVirtualBoxOvaThenTheTemporaryVMGoes()
        {
            string name = Imported();
            var vm = new VM(VBox, name);
            string ova = Path.Combine(Home, "export.ova");

            VBox.ExportOVA(name, ova);
            var file = new OVA(ova);
            file.Parse();
            Assert.True(file.IsVboxOVA);
            Assert.Equal(vm.MachineUUID, file.OvaMachineUuid);
            Assert.Equal(new[] { Path.Combine(Home, name) }, vm.VMPaths);
            Assert.Equal(1, vm.ExportOVASize);

            VBox.DeleteVM(name);
            Assert.Empty(VBox.ListVMs);
            Assert.False(Directory.Exists(vm.VMPaths[0]));
        }

        [Fact]
        public void Cancel_StopsTheNextCommandOnce()
        {
            string name = Imported();
            VBoxAPI.IsCancel = true;
            Assert.Throws<SbxWizard.Libs.virtualbox.VBoxExcepstion.VBoxCancelException>(() => VBox.StartVM(name));
            Assert.False(VBoxAPI.IsCancel);
            Assert.False(new VM(VBox, name).isRunning());
        }

        [Fact]
        public void CloseWhileNotActivated_DetachesTheSerialPort()
        {
            var vm = new VM(VBox, Imported());
            vm.AttachSerialPort();
            VBox.DetachSerialPort(vm.VMName);
            vm.refreshInfo();
            Assert.Equal("\"off\"", vm.VMInfo["uart1"]);
        }

        [Fact]
        public void DddPackage_WrapsTheOvaWithItsJson()
        {
            string plugin = Path.Combine(Directory.GetCurrentDirectory(), "plugin");
            string ova = MakeOva("Windows10_64"), json = Path.Combine(Home, "image.json"), dest = Path.Combine(Home, "out");
            File.WriteAllText(json, "{\"guid\":\"1\"}");
            Directory.CreateDirectory(plugin);
            File.Copy(Path.Combine(Bin, "package_wrapper.exe"), Path.Combine(plugin, "package_wrapper.exe"), true);
            try
            {
                new Plugin().WrapperDDDImage(ova, dest, json);
            }
            finally
            {
                Directory.Delete(plugin, true);
            }

            Assert.True(File.Exists(Path.Combine(dest, "guest.ova.tar")));
            Assert.True(File.Exists(Path.Combine(dest, "guest.ova.sha256")));
        }
    }
}
