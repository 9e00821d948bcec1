using SbxWizard.Libs.virtualbox;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SbxWizard.Tests
{
    public class VMTests : Host
    {
        private VM Import(string name, string hardware = "")
        {
            OvaTests.Import(VBox, Home, name, hardware);
            return new VM(VBox, name);
        }

        private void ModifyVM(VM vm, params string[] args)
        {
            Assert.Equal(0, VBox.Run(null, VBox.CommandPath, new[] { "modifyvm", vm.VMName }.Concat(args).ToArray()));
            vm.refreshInfo();
        }

        [Fact]
        public void IdeController_FoundByTypeAndRenamedToIDE()
        {
            var vm = Import("A00", "<StorageControllers><StorageController name=\"SATA\" type=\"AHCI\" PortCount=\"1\"/>" +
                "<StorageController name=\"IDE Controller\" type=\"PIIX4\" PortCount=\"2\"><AttachedDevice type=\"DVD\" port=\"1\" device=\"0\"/>" +
                "</StorageController></StorageControllers>");
            Assert.Equal("IDE Controller", vm.StoragecontrolleIDEName);
            Assert.Equal("IDE Controller-1-0", vm.IDE_1_0);

            vm.applyStorages();
            Assert.Equal("IDE", vm.StoragecontrolleIDEName);
            Assert.True(vm.hasCDROM);

            vm = Import("B00", "<StorageControllers><StorageController name=\"IDE\" type=\"AHCI\" PortCount=\"1\"/></StorageControllers>");
            Assert.False(vm.hasIDE);
        }

        [Fact]
        public void HddUuid_TakesADiskOnlyInThePrimarySlots()
        {
            var vm = Import("A00");
            string disk = Path.Combine(Home, "d.vmdk");
            File.WriteAllText(disk, "");
            Assert.Contains("no HDD", Assert.Throws<Exception>(() => vm.HddUuid).Message);

            VBox.AttachHDD("A00", "IDE", disk, "1", "1");
            vm.refreshInfo();
            Assert.Contains("Primary Master/Slave", Assert.Throws<Exception>(() => vm.HddUuid).Message);

            VBox.DetachHDD("A00", "IDE", "1", "1");
            VBox.AttachHDD("A00", "IDE", disk, "0", "1");
            vm.refreshInfo();
            Assert.True(Guid.TryParse(vm.HddUuid, out _));
            Assert.Equal("0-1", vm.IDEDeviceMap[vm.HddUuid]);
        }

        [Fact]
        public void Cdrom_IsTheEmptyDriveAtIde10()
        {
            var vm = Import("A00");
            string iso = Path.Combine(Home, "a.iso");
            File.WriteAllText(iso, "");
            Assert.True(vm.hasCDROM);

            VBox.AttachISO("A00", "IDE-1-0", iso);
            vm.refreshInfo();
            Assert.False(vm.hasCDROM);
            vm.dettachISO();
            vm.refreshInfo();
            Assert.Equal(new[] { "IDE-1-0" }, vm.EmptyCDROMDevice);

            VBox.AttachISO("A00", "IDE-1-0", "none");
            VBox.AttachISO("A00", "IDE-0-1", "emptydrive");
            vm.refreshInfo();
            Assert.False(vm.hasCDROM);
        }

        [Fact]
        public void NetworkType_NeedsExactlyOneConnectedNic()
        {
            var vm = Import("A00");
            Assert.Equal(NETWROKTYPE.NAT, vm.networkType);
            ModifyVM(vm, "--nic1", "natnetwork");
            Assert.Equal(NETWROKTYPE.NATNETWORK, vm.networkType);
            ModifyVM(vm, "--nic1", "bridged");
            Assert.Equal(NETWROKTYPE.BRIDGED, vm.networkType);

            ModifyVM(vm, "--nic2", "nat", "--cableconnected2", "on");
            Assert.Equal(NETWROKTYPE.NONE, vm.networkType);
            ModifyVM(vm, "--cableconnected1", "off", "--cableconnected2", "off");
            Assert.Equal(NETWROKTYPE.NONE, vm.networkType);
        }

        [Fact]
        public void HostForwardPort_MatchesTheHostPortOfOtherRules()
        {
            var vm = Import("A00");
            VBox.AddNATForwardingRule("A00", 2222, 22);
            ModifyVM(vm, "--natpf1", "web,tcp,,8080,,80");
            Assert.True(vm.hasVAIPTSSHPortForward);
            Assert.False(vm.hasHostForwardPort(2222));
            Assert.True(vm.hasHostForwardPort(8080));
            Assert.False(vm.hasHostForwardPort(80));
            Assert.False(vm.hasHostForwardPort(808));

            VBox.RemoveNATForwardingRule("A00");
            vm.refreshInfo();
            Assert.False(vm.hasVAIPTSSHPortForward);
        }

        [Fact]
        public void ApplyCPUInfo_Writes47CharactersToTheBrandLeaves()
        {
            var vm = Import("A00");
            vm.cpuBrand = "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz";
            vm.applyCPUInfo();
            vm.refreshInfo();
            Assert.DoesNotContain(VBox.OutTextCollection, l => l.StartsWith("cpuid="));

            vm.cpuBrand = "      Intel(R) Xeon(R) CPU E5-2680 v4 @ 2.40GHz";
            vm.applyCPUInfo();
            vm.refreshInfo();
            // cpuid=leaf,subleaf,eax,ebx,ecx,edx; each register holds four characters, the first
            // in its low byte, and the last leaf ends with the terminating NUL.
            var leaves = VBox.OutTextCollection.Where(l => l.StartsWith("cpuid=")).Select(l => l.Substring(6).Split(',')).ToList();
            Assert.Equal(new[] { "80000002", "80000003", "80000004" }, leaves.Select(l => l[0]));
            var bytes = leaves.SelectMany(l => l.Skip(2)).SelectMany(r => BitConverter.GetBytes(Convert.ToUInt32(r, 16))).ToArray();
            Assert.Equal(vm.cpuBrand + "\0", Encoding.ASCII.GetString(bytes));
        }
    }
}
