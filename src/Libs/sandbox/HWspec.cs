using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SbxWizard.Libs.sandbox
{
    public class HardwareItem
    {
        public string Device { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class HWspec
    {
        public List<HardwareItem> HWItems { get; }
        public List<HardwareItem> VMInfos { get; }

        public HWspec(virtualbox.VM oVM)
        {
            // Read like VBoxSettings reads config/*.csv: the header is skipped and '#' lines are comments.
            // An EFI machine takes the DMI strings through the efi device instead of pcbios.
            string bios = oVM.FirmWareType.StartsWith("efi") ? "efi" : "pcbios";
            List<HardwareItem> items = File.ReadAllLines(Path.Combine(Directory.GetCurrentDirectory(), "config", "HWspec.csv"))
                .Skip(1).Where(s => !s.StartsWith("#")).Select(x => x.Split(',')).Where(x => x.Length == 3)
                .Select(x => new HardwareItem { Device = x[0] == "pcbios" ? bios : x[0], Name = x[1], Value = x[2] }).ToList();
            // Rows without a device are modifyvm settings.
            this.HWItems = items.Where(i => i.Device != string.Empty).ToList();
            this.VMInfos = items.Where(i => i.Device == string.Empty).ToList();
        }
    }
}
