using SbxWizard.Libs.virtualbox;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SbxWizard.Tests
{
    public class OvaTests : Host
    {
        internal static void WriteOva(string ova, string ovf)
        {
            using (var o = File.Create(ova))
            {
                JobTests.TarEntry(o, Path.GetFileNameWithoutExtension(ova) + ".ovf", Encoding.UTF8.GetBytes(ovf));
                o.Write(new byte[1024], 0, 1024);
            }
        }

        /// <summary>
        /// Imports a machine named name whose Hardware holds the given elements, through the stand-in.
        /// </summary>
        internal static void Import(VBoxManage vbox, string home, string name, string hardware = "")
        {
            string ova = Path.Combine(home, Guid.NewGuid().ToString("N") + ".ova");
            WriteOva(ova, "<Envelope><VirtualSystem><Machine uuid=\"{" + Guid.NewGuid() + "}\"><Hardware>" + hardware + "</Hardware></Machine></VirtualSystem></Envelope>");
            Assert.Equal(0, vbox.Run(null, vbox.CommandPath, "import", ova, "--vmname", name));
        }

        [Fact]
        public void Parse_OfAnotherHypervisorsOva_FindsNoVirtualBoxMachine()
        {
            string ova = Path.Combine(Home, "a.ova");
            WriteOva(ova, "<?xml version=\"1.0\"?>\n<Envelope xmlns=\"http://schemas.dmtf.org/ovf/envelope/1\" xmlns:vmw=\"http://www.vmware.com/schema/ovf\">\n" +
                "  <VirtualSystem ovf:id=\"vm\">\n    <OperatingSystemSection ovf:id=\"94\" vmw:osType=\"windows9_64Guest\"/>\n" +
                "    <VirtualHardwareSection>\n      <System><vssd:VirtualSystemIdentifier>vm</vssd:VirtualSystemIdentifier></System>\n" +
                "    </VirtualHardwareSection>\n  </VirtualSystem>\n</Envelope>\n");

            var o = new OVA(ova);
            o.Parse();

            Assert.False(o.IsVboxOVA);
            Assert.Null(o.OvaMachineUuid);
            Assert.Null(o.OvaHardwareUuid);
            // Read up to the end of the VirtualSystem, the tar header joined to the first line.
            Assert.Equal(8, o.OVF.Count);
            Assert.Contains("</VirtualSystem>", o.OVF[7]);
        }
    }
}
