using System;
using System.IO;
using System.Linq;
using SbxWizard.Libs.virtualbox;
using Xunit;

namespace SbxWizard.Tests
{
    public class VBoxSettingsTests
    {
        const string Header = "Item,Value,Neccesary,OS,ModifyvmItem,Label";

        // VBoxSettings reads config/ under the current directory.
        static void InDirectory(string dir, Action action)
        {
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                action();
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void Csv_SkipsHeaderAndComments_DropsRowsWithoutSixFields_CommonRowsFirst()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllLines(Path.Combine(dir, "config", "VMsettings.csv"), new[]
            {
                Header,
                "#audio,none,1,,,Audio",
                "usb,off,1,,,USB 1.1 (OHCI) controller",
                "vrde,off,1,,Remote display",
                "ehci,off,1,win7&win10,usbehci,USB 2.0 (EHCI) controller,",
                "ehci,off,1,win7&win10,usbehci,USB 2.0 (EHCI) controller",
            });
            File.WriteAllLines(Path.Combine(dir, "config", "WindowsVMsettings.csv"), new[] { Header, "rtcuseutc,off,1,,,Real-time clock in UTC" });
            try
            {
                InDirectory(dir, () =>
                {
                    var settings = VBoxSettings.ExpectWindowsVMSettings;
                    Assert.Equal(new[] { "usb", "ehci", "rtcuseutc" }, settings.Select(s => s.Item));
                    Assert.Equal(new[] { "usb", "usbehci" }, settings.Take(2).Select(s => s.ModifyvmItem));
                    Assert.Null(settings[0].OS);
                    Assert.Equal(new[] { "win7", "win10" }, settings[1].OS);
                    Assert.Throws<FileNotFoundException>(() => VBoxSettings.ExpectLinuxVMSettings);
                });
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ShippedConfig_EveryRowIsRead()
        {
            Func<string, int> rows = f => File.ReadAllLines(Path.Combine("config", f)).Skip(1).Count(l => l.Length > 0 && !l.StartsWith("#"));
            InDirectory(AppDomain.CurrentDomain.BaseDirectory, () =>
            {
                Assert.Equal(rows("VMsettings.csv") + rows("WindowsVMsettings.csv"), VBoxSettings.ExpectWindowsVMSettings.Count);
                Assert.Equal(rows("VMsettings.csv") + rows("LinuxVMsettings.csv"), VBoxSettings.ExpectLinuxVMSettings.Count);
            });
        }
    }
}
