using SbxWizard.Libs.virtualbox;
using SbxWizard.Libs.virtualbox.VBoxExcepstion;
using System.IO;
using System.Linq;
using Xunit;

namespace SbxWizard.Tests
{
    public class VBoxManageTests : Host
    {
        [Theory]
        [InlineData("two words")]
        [InlineData("say \"hi\" twice")]
        [InlineData(@"C:\VMs\dir\\")]
        [InlineData(@"a\""b")]
        public void QuoteArgument_ValuesRoundTripThroughARun(string value)
        {
            OvaTests.Import(VBox, Home, "my vm");

            VBox.SetExtradata("my vm", "GUI/Key", value);
            VBox.Run(null, VBox.CommandPath, "getextradata", "my vm", "GUI/Key");

            Assert.Equal("Value: " + value, VBox.OutputText);
        }

        [Fact]
        public void ListVMs_NamesEachRegisteredMachine()
        {
            Assert.Empty(VBox.ListVMs);

            OvaTests.Import(VBox, Home, "A00");
            OvaTests.Import(VBox, Home, "Win 10 x64");

            Assert.Equal(new[] { "A00", "Win 10 x64" }, VBox.ListVMs);
        }

        [Fact]
        public void ListNatNets_ReadsThe70Listing()
        {
            // The stand-in is 7.0, so only the "Name:" form can be checked through a run; the
            // pre-7.0 "NetworkName:" form has no entry point without another tool.
            Assert.Empty(VBox.ListNatNets);

            VBox.AddNATNetwork("vaiptnatnet", "192.168.15.0");
            VBox.AddNATNetwork("other", "10.0.2.0");
            Assert.Equal(new[] { "vaiptnatnet", "other" }, VBox.ListNatNets);

            VBox.RemoveNATNetwork("vaiptnatnet");
            Assert.Equal(new[] { "other" }, VBox.ListNatNets);
        }

        [Fact]
        public void ShowVMInfo_ReadsTheTpmFromTheCfgFile()
        {
            // CfgFile comes quoted, with its backslashes doubled on Windows, and must lead to the
            // .vbox file the TPM type is read from.
            OvaTests.Import(VBox, Home, "A00");
            VBox.ShowVMInfo("A00");
            Assert.Equal("None", VBox.DicVMInfo["tpm"]);

            foreach (var c in new[] { new[] { "1.2", "1.2" }, new[] { "2.0", "2.0" }, new[] { "host", "None" } })
            {
                Assert.Equal(0, VBox.Run(null, VBox.CommandPath, "modifyvm", "A00", "--tpm-type", c[0]));
                VBox.ShowVMInfo("A00");
                Assert.Equal(c[1], VBox.DicVMInfo["tpm"]);
            }
        }

        [Fact]
        public void StopVM_PowersOffOnlyALiveMachine()
        {
            OvaTests.Import(VBox, Home, "A00");

            // Powered off, then saved: no poweroff is sent (it would leave an error line).
            for (int i = 0; i < 2; i++)
            {
                VBox.StopVM("A00");
                Assert.Equal("A00 already stopped", VBox.OutTextCollection.Last());
                Assert.DoesNotContain(VBox.OutTextCollection, l => l.StartsWith("VBoxManage: error"));
                VBox.StartVM("A00");
                Assert.Equal(0, VBox.Run(null, VBox.CommandPath, "controlvm", "A00", "savestate"));
            }

            VBox.DiscardVM("A00");
            VBox.StartVM("A00");
            VBox.StopVM("A00");
            VBox.ShowVMInfo("A00");
            Assert.Equal("\"poweroff\"", VBox.DicVMInfo["VMState"]);

            // An unknown machine is not taken as stopped, by the info read before or by none.
            Assert.Throws<VBoxManageException>(() => VBox.StopVM("nope"));
            Assert.Throws<VBoxManageException>(() => new VBoxManage(Bin).StopVM("nope"));
        }

        [Fact]
        public void Run_KeepsEveryLineOfBothStreams()
        {
            // stdout and stderr lines arrive on two threads at once, as VBoxManage's output and progress do.
            var api = new API();
            api.Run(null, "/bin/sh", 1, "-c", "for i in $(seq 3000); do echo out$i; echo err$i >&2; done");
            Assert.Equal(6000, api.OutTextCollection.Count);
        }

        [Fact]
        public void FailingCommand_RaisesVBoxManageException()
        {
            OvaTests.Import(VBox, Home, "A00");
            VBox.StartVM("A00");

            Assert.Equal("Failed to start A00", Assert.Throws<VBoxManageException>(() => VBox.StartVM("A00")).Message);
        }
    }
}
