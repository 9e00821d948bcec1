// Stand-in for VirtualBox's VBoxManage.exe (Oracle VM VirtualBox's command line; no VirtualBox on these machines).
// A plain program, not a hypervisor: the machines live in the folder named by VBOX_USER_HOME (else the folder of this
// .exe), where VirtualBox.xml lists the registered machines and the NAT networks, and each machine is
// <name>/<name>.vbox with its disks beside it. It answers the commands SbxWizard sends, printing what VirtualBox
// prints and failing as VirtualBox fails; starting or stopping a machine only changes its state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

class VBoxException : Exception
{
    public readonly string Code, Component;
    public readonly int Exit;

    public VBoxException(string code, string component, string message, int exit = 1) : base(message)
    {
        Code = code;
        Component = component;
        Exit = exit;
    }

    public static VBoxException Syntax(string message)
    {
        return new VBoxException(null, null, message, 2);
    }
}

// One machine's settings file: VirtualBox/Machine (uuid, name, OSType; state and lastStateChange kept by this
// stand-in) holding MediaRegistry, ExtraData, Snapshot and Hardware (uuid). Hardware holds one Setting (name,
// value) per showvminfo value, StorageControllers, CpuIdTree, TrustedPlatformModule, Forwarding (rule) and
// SharedFolder elements.
class Machine
{
    public XmlDocument Doc = new XmlDocument();
    public string File;

    public XmlElement M { get { return Doc.DocumentElement["Machine"]; } }
    public XmlElement Hw { get { return M["Hardware"]; } }
    public string Name { get { return M.GetAttribute("name"); } }
    public string Uuid { get { return M.GetAttribute("uuid").Trim('{', '}'); } }
    public string Dir { get { return Path.GetDirectoryName(File); } }

    public string State
    {
        get { return M.GetAttribute("state") == "" ? "poweroff" : M.GetAttribute("state"); }
        set
        {
            M.SetAttribute("state", value);
            M.SetAttribute("lastStateChange", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffff00Z"));
        }
    }

    public static Machine Load(string file)
    {
        var m = new Machine { File = file };
        m.Doc.Load(file);
        return m;
    }

    public void Save()
    {
        Doc.Save(File);
    }

    public List<XmlElement> All(string name, XmlElement parent = null)
    {
        return (parent ?? Hw).ChildNodes.OfType<XmlElement>().Where(e => e.Name == name).ToList();
    }

    public XmlElement Setting(string key)
    {
        return All("Setting").FirstOrDefault(e => e.GetAttribute("name") == key);
    }

    // A new key goes after the setting named by after when there is one (as uartmode1 follows uart1), else last.
    public void Set(string key, string value, string after = null)
    {
        var e = Setting(key);
        if (e == null)
        {
            e = (XmlElement)Hw.InsertAfter(Doc.CreateElement("Setting"), Setting(after ?? "") ?? All("Setting").LastOrDefault());
            e.SetAttribute("name", key);
        }
        e.SetAttribute("value", value);
    }

    public XmlElement Child(XmlElement parent, string name)
    {
        return parent[name] ?? (XmlElement)parent.AppendChild(Doc.CreateElement(name));
    }

    public string FullPath(string location)
    {
        return Path.GetFullPath(Path.Combine(Dir, location));
    }

    // A medium of this machine's registry, by uuid or by path.
    public XmlElement Medium(string id)
    {
        return M["MediaRegistry"].SelectNodes("*/*").OfType<XmlElement>().FirstOrDefault(e =>
            string.Equals(e.GetAttribute("uuid").Trim('{', '}'), id.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)
            || FullPath(e.GetAttribute("location")) == Path.GetFullPath(id));
    }

    // Media inside the machine folder are kept relative to it, as VirtualBox does.
    public XmlElement AddMedium(string path, bool dvd)
    {
        var e = Doc.CreateElement(dvd ? "Image" : "HardDisk");
        string full = Path.GetFullPath(path);
        e.SetAttribute("uuid", Program.NewId());
        e.SetAttribute("location", full.StartsWith(Dir + Path.DirectorySeparatorChar) ? full.Substring(Dir.Length + 1) : full);
        if (!dvd)
        {
            e.SetAttribute("format", Path.GetExtension(path).TrimStart('.').ToUpper());
            e.SetAttribute("type", "Normal");
        }
        Child(M["MediaRegistry"], dvd ? "DVDImages" : "HardDisks").AppendChild(e);
        return e;
    }

    public XmlElement Controller(string name)
    {
        return Hw.SelectNodes("StorageControllers/StorageController").OfType<XmlElement>().FirstOrDefault(c => c.GetAttribute("name") == name)
            ?? throw new VBoxException("VBOX_E_OBJECT_NOT_FOUND", "MachineWrap", string.Format("Could not find a storage controller named '{0}'", name));
    }

    public void Unlocked()
    {
        if (State == "running")
            throw new VBoxException("VBOX_E_INVALID_OBJECT_STATE", "MachineWrap", string.Format("The machine '{0}' is already locked for a session (or being unlocked)", Name));
    }
}

static class Program
{
    const string Version = "7.0.14r161095";
    const string Progress = "0%...10%...20%...30%...40%...50%...60%...70%...80%...90%...100%";

    // The values a new machine shows, in the order showvminfo prints them.
    const string Defaults = "memory=2048 pagefusion=off vram=16 cpuexecutioncap=100 chipset=piix3 firmware=BIOS cpus=1 hpet=off " +
        "pae=on longmode=on triplefaultreset=off apic=on x2apic=on nested-hw-virt=off hwvirtex=on nestedpaging=on largepages=on " +
        "vtxvpid=on vtxux=on virtvmsavevmload=on cpuid-portability-level=0 bootmenu=messageandmenu boot1=floppy boot2=dvd " +
        "boot3=disk boot4=none acpi=on ioapic=on biosapic=apic biossystemtimeoffset=0 rtcuseutc=off iommu=none " +
        "paravirtprovider=default effparavirtprovider=hyperv graphicscontroller=vboxsvga monitorcount=1 accelerate3d=off " +
        "teleporterenabled=off teleporterport=0 autostart-enabled=off autostart-delay=0 vmprocpriority=default natnet1=nat " +
        "macaddress1=080027000000 cableconnected1=on nic1=nat nictype1=82540EM nicspeed1=0 nic2=none nic3=none nic4=none " +
        "nic5=none nic6=none nic7=none nic8=none hidpointing=usbtablet hidkeyboard=ps2kbd uart1=off uart2=off uart3=off " +
        "uart4=off lpt1=off lpt2=off audio=default audio_out=off audio_in=off clipboard=disabled draganddrop=disabled vrde=off " +
        "usb=off ehci=off xhci=off recording_enabled=off";

    static readonly Dictionary<string, string> Codes = new Dictionary<string, string>
    {
        { "VBOX_E_OBJECT_NOT_FOUND", "0x80bb0001" }, { "VBOX_E_INVALID_VM_STATE", "0x80bb0002" },
        { "VBOX_E_FILE_ERROR", "0x80bb0004" }, { "VBOX_E_INVALID_OBJECT_STATE", "0x80bb0007" },
        { "VBOX_E_OBJECT_IN_USE", "0x80bb000c" }, { "E_INVALIDARG", "0x80070057" }
    };

    // Guest OS descriptions that differ from the type id; showvminfo prints the description as ostype.
    static readonly Dictionary<string, string> OSNames = new Dictionary<string, string>
    {
        { "Windows10", "Windows 10" }, { "Windows11", "Windows 11" }, { "Windows81", "Windows 8.1" }, { "Windows8", "Windows 8" },
        { "Windows7", "Windows 7" }, { "WindowsXP", "Windows XP" }, { "Windows2016", "Windows 2016" },
        { "Windows2019", "Windows 2019" }, { "Windows2022", "Windows 2022" }, { "RedHat", "Red Hat" },
        { "Linux", "Other Linux" }, { "ArchLinux", "Arch Linux" }, { "OpenSUSE", "openSUSE" }, { "Other", "Other/Unknown" }
    };

    static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
    {
        { "usbehci", "ehci" }, { "usbxhci", "xhci" }, { "mouse", "hidpointing" }, { "keyboard", "hidkeyboard" }
    };

    // modifyvm values that showvminfo words differently, by "flag value".
    static readonly Dictionary<string, string> Values = new Dictionary<string, string>
    {
        { "mouse ps2", "ps2mouse" }, { "keyboard ps2", "ps2kbd" }
    };

    static readonly Dictionary<string, string> TpmTypes = new Dictionary<string, string>
    {
        { "none", "None" }, { "1.2", "v1_2" }, { "2.0", "v2_0" }, { "host", "Host" }, { "swtpm", "Swtpm" }
    };

    static string Home;
    static XmlDocument Reg = new XmlDocument();

    static string RegFile { get { return Path.Combine(Home, "VirtualBox.xml"); } }

    static int Main(string[] args)
    {
        Home = Environment.GetEnvironmentVariable("VBOX_USER_HOME");
        if (string.IsNullOrEmpty(Home))
            Home = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(Home);
        if (File.Exists(RegFile))
            Reg.Load(RegFile);
        else
            Reg.LoadXml("<VirtualBox><Global><MachineRegistry/><NATNetworks/></Global></VirtualBox>");
        try
        {
            Run(args);
            return 0;
        }
        catch (VBoxException e)
        {
            foreach (string line in e.Message.Split('\n'))
                Console.Error.WriteLine("VBoxManage: error: " + line);
            if (e.Code != null)
                Console.Error.WriteLine("VBoxManage: error: Details: code {0} ({1}), component {2}, interface I{3}, callee nsISupports",
                    e.Code, Codes[e.Code], e.Component, e.Component.Replace("Wrap", ""));
            return e.Exit;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("VBoxManage: error: " + e.Message);
            return 1;
        }
    }

    static void Run(string[] a)
    {
        string cmd = a.Length > 0 ? a[0] : "";
        switch (cmd)
        {
            case "-version":
                Console.WriteLine(Version);
                return;
            case "list":
                List(a[1]);
                return;
            case "natnetwork":
                NatNetwork(a[1], Opt(a, "--netname"), Opt(a, "--network"));
                return;
            case "registervm":
                RegisterVM(a[1]);
                return;
            case "import":
                Import(a[1], Opt(a, "--vmname"));
                return;
            case "showhdinfo":
                ShowHDInfo(a[1]);
                return;
        }
        Machine m = Find(cmd == "sharedfolder" ? a[2] : a[1]);
        switch (cmd)
        {
            case "showvminfo":
                ShowVMInfo(m);
                return;
            case "startvm":
                if (m.State == "running")
                    throw new VBoxException("VBOX_E_INVALID_OBJECT_STATE", "MachineWrap", string.Format("The machine '{0}' is already locked by a session (or being locked or unlocked)", m.Name));
                m.State = "running";
                Console.WriteLine("Waiting for VM \"{0}\" to power on...", m.Name);
                Console.WriteLine("VM \"{0}\" has been successfully started.", m.Name);
                break;
            case "controlvm":
                ControlVM(m, a[2], a.Length > 3 ? a[3] : null);
                break;
            case "discardstate":
                if (m.State != "saved")
                    throw new VBoxException("VBOX_E_INVALID_VM_STATE", "MachineWrap", string.Format("Cannot discard the saved state as the machine is not in the saved state (machine state: {0})", StateName(m.State)));
                m.State = "poweroff";
                break;
            case "modifyvm":
                ModifyVM(m, a.Skip(2).ToArray());
                break;
            case "setextradata":
                SetExtraData(m, a[2], a.Length > 3 ? a[3] : "");
                break;
            case "getextradata":
                foreach (XmlElement e in m.All("ExtraDataItem", m.M["ExtraData"]).Where(e => a[2] == "enumerate" || e.GetAttribute("name") == a[2]))
                    Console.WriteLine(a[2] == "enumerate" ? string.Format("Key: {0}, Value: {1}", e.GetAttribute("name"), e.GetAttribute("value")) : "Value: " + e.GetAttribute("value"));
                if (a[2] != "enumerate" && m.All("ExtraDataItem", m.M["ExtraData"]).All(e => e.GetAttribute("name") != a[2]))
                    Console.WriteLine("No value set!");
                return;
            case "storagectl":
                m.Unlocked();
                m.Controller(Opt(a, "--name")).SetAttribute("name", Opt(a, "--rename"));
                break;
            case "storageattach":
                StorageAttach(m, m.Controller(Opt(a, "--storagectl")), Opt(a, "--port") ?? "0", Opt(a, "--device") ?? "0", Opt(a, "--type"), Opt(a, "--medium"));
                break;
            case "sharedfolder":
                SharedFolder(m, a[1], Opt(a, "--name"));
                break;
            case "snapshot":
                Snapshot(m, a[2], a[3]);
                break;
            case "clonevm":
                CloneVM(m, Opt(a, "--name"), a.Contains("--register"));
                return;
            case "export":
                Export(m, Opt(a, "-o"));
                return;
            case "unregistervm":
                UnregisterVM(m, a.Contains("--delete"));
                return;
            default:
                throw VBoxException.Syntax(string.Format("Invalid command '{0}'", cmd));
        }
        m.Save();
    }

    static string Opt(string[] a, string name)
    {
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    public static string NewId()
    {
        return "{" + Guid.NewGuid() + "}";
    }

    static string NewMac()
    {
        return "080027" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
    }

    static string StateName(string state)
    {
        return state == "poweroff" ? "PoweredOff" : char.ToUpper(state[0]) + state.Substring(1);
    }

    static string Esc(string v)
    {
        return v.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    // A machine-readable value as VirtualBox prints it: numbers bare, strings quoted with '\' and '"' escaped.
    static void P(string key, string value)
    {
        if (Regex.IsMatch(value, "^-?[0-9]+$") && !char.IsDigit(key[key.Length - 1]))
            Console.WriteLine("{0}={1}", key, value);
        else
            Console.WriteLine("{0}=\"{1}\"", key, key.StartsWith("uartmode") ? value : Esc(value));
    }

    static void Q(string key, string value)
    {
        Console.WriteLine("\"{0}\"=\"{1}\"", key, Esc(value));
    }

    static void SaveReg()
    {
        Reg.Save(RegFile);
    }

    static List<XmlElement> Entries()
    {
        return Reg.SelectNodes("//MachineEntry").OfType<XmlElement>().ToList();
    }

    static Machine Find(string id)
    {
        foreach (XmlElement e in Entries().Where(e => File.Exists(e.GetAttribute("src"))))
        {
            Machine m = Machine.Load(e.GetAttribute("src"));
            if (m.Name == id || string.Equals(m.Uuid, id.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                return m;
        }
        throw new VBoxException("VBOX_E_OBJECT_NOT_FOUND", "VirtualBoxWrap", string.Format("Could not find a registered machine named '{0}'", id));
    }

    static void Register(Machine m)
    {
        if (Entries().Where(e => File.Exists(e.GetAttribute("src"))).Select(e => Machine.Load(e.GetAttribute("src"))).Any(x => x.Uuid == m.Uuid))
            throw new VBoxException("VBOX_E_OBJECT_IN_USE", "VirtualBoxWrap", string.Format("Cannot register the machine '{0}' because a machine with UUID {{{1}}} already exists", m.Name, m.Uuid));
        var entry = (XmlElement)Reg.SelectSingleNode("//MachineRegistry").AppendChild(Reg.CreateElement("MachineEntry"));
        entry.SetAttribute("uuid", "{" + m.Uuid + "}");
        entry.SetAttribute("src", m.File);
        SaveReg();
    }

    static void List(string what)
    {
        if (what == "vms")
        {
            foreach (XmlElement e in Entries())
            {
                string src = e.GetAttribute("src");
                Console.WriteLine("\"{0}\" {{{1}}}", File.Exists(src) ? Machine.Load(src).Name : "<inaccessible>", File.Exists(src) ? Machine.Load(src).Uuid : e.GetAttribute("uuid").Trim('{', '}'));
            }
            return;
        }
        if (what != "natnets")
            throw VBoxException.Syntax(string.Format("Invalid parameter '{0}'", what));
        Console.WriteLine("NAT Networks:");
        Console.WriteLine();
        var nets = Reg.SelectNodes("//NATNetwork").OfType<XmlElement>().ToList();
        foreach (XmlElement n in nets)
        {
            string[] ip = n.GetAttribute("network").Split('/')[0].Split('.');
            ip[ip.Length - 1] = "1";
            Console.WriteLine("Name:         " + n.GetAttribute("networkName"));
            Console.WriteLine("Enabled:      " + (n.GetAttribute("enabled") == "1" ? "Yes" : "No"));
            Console.WriteLine("Network:      " + n.GetAttribute("network"));
            Console.WriteLine("Gateway:      " + string.Join(".", ip));
            Console.WriteLine("DHCP Server:  Yes");
            Console.WriteLine("IPv6:         No");
            Console.WriteLine("IPv6 Prefix:  fd17:625c:f037:2::/64");
            Console.WriteLine("IPv6 Default: No");
            Console.WriteLine();
        }
        Console.WriteLine("{0} {1} found", nets.Count, nets.Count == 1 ? "network" : "networks");
    }

    static void NatNetwork(string op, string name, string network)
    {
        var net = Reg.SelectNodes("//NATNetwork").OfType<XmlElement>().FirstOrDefault(n => n.GetAttribute("networkName") == name);
        if (op == "add")
        {
            if (net != null)
                throw new VBoxException(null, null, "NATNetwork server already exists");
            net = (XmlElement)Reg.SelectSingleNode("//NATNetworks").AppendChild(Reg.CreateElement("NATNetwork"));
            net.SetAttribute("networkName", name);
            net.SetAttribute("network", network);
            net.SetAttribute("enabled", "1");
        }
        else if (op == "remove")
        {
            if (net == null)
                throw new VBoxException(null, null, "NATNetwork server does not exist");
            net.ParentNode.RemoveChild(net);
        }
        else
            throw VBoxException.Syntax(string.Format("Invalid parameter '{0}'", op));
        SaveReg();
    }

    static void ShowVMInfo(Machine m)
    {
        P("name", m.Name);
        P("encryption", "disabled");
        P("groups", "/");
        string os = m.M.GetAttribute("OSType"), bare = os.EndsWith("_64") ? os.Substring(0, os.Length - 3) : os;
        P("ostype", (OSNames.ContainsKey(bare) ? OSNames[bare] : bare) + (os.EndsWith("_64") ? " (64-bit)" : " (32-bit)"));
        P("UUID", m.Uuid);
        P("CfgFile", m.File);
        P("SnapFldr", Path.Combine(m.Dir, "Snapshots"));
        P("LogFldr", Path.Combine(m.Dir, "Logs"));
        P("hardwareuuid", m.Hw.GetAttribute("uuid").Trim('{', '}'));
        foreach (XmlElement s in m.All("Setting"))
        {
            string key = s.GetAttribute("name");
            P(key, s.GetAttribute("value"));
            if (key == "nested-hw-virt")
            {
                foreach (XmlElement l in m.All("CpuIdLeaf", m.Hw["CpuIdTree"] ?? m.Hw))
                    Console.WriteLine("cpuid={0},{1},{2},{3},{4},{5}", new[] { "id", "subleaf", "eax", "ebx", "ecx", "edx" }.Select(x => uint.Parse(l.GetAttribute(x)).ToString("x8")).ToArray());
            }
            else if (key == "effparavirtprovider")
            {
                Console.WriteLine("VMState=\"{0}\"", m.State);
                Console.WriteLine("VMStateChangeTime=\"{0}\"", m.M.GetAttribute("lastStateChange"));
            }
            else if (key == "vmprocpriority")
                ShowStorage(m);
            else if (key == "nicspeed1")
            {
                int i = 0;
                foreach (XmlElement f in m.All("Forwarding"))
                    Console.WriteLine("Forwarding({0})=\"{1}\"", i++, f.GetAttribute("rule"));
            }
            else if (key == "xhci")
            {
                int i = 1;
                foreach (XmlElement f in m.All("SharedFolder"))
                {
                    P("SharedFolderNameMachineMapping" + i, f.GetAttribute("name"));
                    P("SharedFolderPathMachineMapping" + i++, f.GetAttribute("hostPath"));
                }
            }
        }
        var root = m.All("Snapshot", m.M).FirstOrDefault();
        if (root != null)
            ShowSnapshot(m, root, "");
    }

    static void ShowStorage(Machine m)
    {
        var ctls = m.Hw.SelectNodes("StorageControllers/StorageController").OfType<XmlElement>().ToList();
        for (int i = 0; i < ctls.Count; i++)
        {
            bool ide = ctls[i].GetAttribute("type").StartsWith("PIIX") || ctls[i].GetAttribute("type") == "ICH6";
            P("storagecontrollername" + i, ctls[i].GetAttribute("name"));
            P("storagecontrollertype" + i, ctls[i].GetAttribute("type"));
            Console.WriteLine("storagecontrollerinstance{0}=\"0\"", i);
            Console.WriteLine("storagecontrollermaxportcount{0}=\"{1}\"", i, ide ? 2 : 30);
            Console.WriteLine("storagecontrollerportcount{0}=\"{1}\"", i, ctls[i].GetAttribute("PortCount"));
            Console.WriteLine("storagecontrollerbootable{0}=\"on\"", i);
        }
        foreach (XmlElement c in ctls)
        {
            string name = c.GetAttribute("name");
            int devices = c.GetAttribute("type").StartsWith("PIIX") || c.GetAttribute("type") == "ICH6" ? 2 : 1;
            for (int p = 0; p < int.Parse(c.GetAttribute("PortCount")); p++)
            {
                for (int d = 0; d < devices; d++)
                {
                    string slot = p + "-" + d;
                    var dev = m.All("AttachedDevice", c).FirstOrDefault(x => x.GetAttribute("port") == p.ToString() && x.GetAttribute("device") == d.ToString());
                    bool dvd = dev != null && dev.GetAttribute("type") == "DVD";
                    if (dev == null)
                        Q(name + "-" + slot, "none");
                    else if (dev["Image"] == null)
                        Q(name + "-" + slot, "emptydrive");
                    else
                    {
                        var medium = m.Medium(dev["Image"].GetAttribute("uuid"));
                        Q(name + "-" + slot, m.FullPath(medium.GetAttribute("location")));
                        Q(name + "-ImageUUID-" + slot, medium.GetAttribute("uuid").Trim('{', '}'));
                        if (dvd)
                            Q(name + "-tempeject-" + slot, "off");
                    }
                    if (dvd)
                        Q(name + "-IsEjected-" + slot, "off");
                    if (dev != null && dev["Image"] != null)
                    {
                        Q(name + "-nonrotational-" + slot, "off");
                        Q(name + "-discard-" + slot, "off");
                    }
                }
            }
        }
    }

    // Snapshots print with hierarchical numbering: SnapshotName, then SnapshotName-1, SnapshotName-1-1 for children.
    static void ShowSnapshot(Machine m, XmlElement s, string prefix)
    {
        string id = s.GetAttribute("uuid").Trim('{', '}');
        Console.WriteLine("SnapshotName{0}=\"{1}\"", prefix, s.GetAttribute("name"));
        Console.WriteLine("SnapshotUUID{0}=\"{1}\"", prefix, id);
        if (s.GetAttribute("uuid") == m.M.GetAttribute("currentSnapshot"))
        {
            Console.WriteLine("CurrentSnapshotName=\"{0}\"", s.GetAttribute("name"));
            Console.WriteLine("CurrentSnapshotUUID=\"{0}\"", id);
            Console.WriteLine("CurrentSnapshotNode=\"SnapshotName{0}\"", prefix);
        }
        if (s["Snapshots"] != null)
        {
            var kids = m.All("Snapshot", s["Snapshots"]);
            for (int i = 0; i < kids.Count; i++)
                ShowSnapshot(m, kids[i], prefix + "-" + (i + 1));
        }
    }

    static void ControlVM(Machine m, string action, string file)
    {
        if (m.State != "running")
            throw new VBoxException("VBOX_E_INVALID_VM_STATE", "ConsoleWrap", string.Format("Invalid machine state: {0} (must be Running, Paused or Stuck)", StateName(m.State)));
        switch (action)
        {
            case "poweroff":
                Console.Error.WriteLine(Progress);
                m.State = "poweroff";
                break;
            case "acpipowerbutton":
                // The stand-in's guest honours the power button at once.
                m.State = "poweroff";
                break;
            case "savestate":
                Console.Error.WriteLine(Progress);
                m.State = "saved";
                break;
            case "screenshotpng":
                File.WriteAllBytes(file, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
                break;
            default:
                throw VBoxException.Syntax(string.Format("Invalid parameter '{0}'", action));
        }
    }

    static void ModifyVM(Machine m, string[] a)
    {
        m.Unlocked();
        for (int i = 0; i < a.Length; )
        {
            string flag = a[i++].TrimStart('-');
            var v = new List<string>();
            while (i < a.Length && !a[i].StartsWith("--"))
                v.Add(a[i++]);
            if (flag == "name")
                Rename(m, v[0]);
            else if (flag == "hardwareuuid")
                m.Hw.SetAttribute("uuid", "{" + v[0].Trim('{', '}') + "}");
            else if (flag == "tpm-type")
            {
                if (!TpmTypes.ContainsKey(v[0]))
                    throw VBoxException.Syntax(string.Format("Invalid --tpm-type argument '{0}'", v[0]));
                m.Child(m.Hw, "TrustedPlatformModule").SetAttribute("type", TpmTypes[v[0]]);
            }
            else if (flag == "cpuidset")
            {
                var ids = v[0].Split(':').Select(x => Convert.ToUInt32(x, 16).ToString()).ToArray();
                var tree = m.Child(m.Hw, "CpuIdTree");
                foreach (XmlElement old in m.All("CpuIdLeaf", tree).Where(l => l.GetAttribute("id") == ids[0] && l.GetAttribute("subleaf") == (ids.Length > 1 ? ids[1] : "0")))
                    tree.RemoveChild(old);
                var leaf = (XmlElement)tree.AppendChild(m.Doc.CreateElement("CpuIdLeaf"));
                leaf.SetAttribute("id", ids[0]);
                leaf.SetAttribute("subleaf", ids.Length > 1 ? ids[1] : "0");
                for (int r = 0; r < 4; r++)
                    leaf.SetAttribute(new[] { "eax", "ebx", "ecx", "edx" }[r], Convert.ToUInt32(v[r + 1], 16).ToString());
            }
            else if (flag == "cpuidremoveall")
            {
                if (m.Hw["CpuIdTree"] != null)
                    m.Hw.RemoveChild(m.Hw["CpuIdTree"]);
            }
            else if (flag.StartsWith("natpf"))
                NatRule(m, v);
            else if (Regex.IsMatch(flag, "^uart[0-9]$"))
                m.Set(flag, v[0] == "off" ? "off" : string.Format("0x{0:x4},{1}", Convert.ToInt32(v[0], 16), v[1]));
            else if (Regex.IsMatch(flag, "^uartmode[0-9]$"))
                m.Set(flag, string.Join(",", v), "uart" + flag.Substring(8));
            else
                m.Set(Key(flag), v.Count == 0 ? "" : Values.ContainsKey(flag + " " + v[0]) ? Values[flag + " " + v[0]] : v[0], Regex.Replace(flag, "^nat-network([0-9])$", "natnet$1"));
        }
    }

    // The showvminfo key a modifyvm flag sets: one of the aliases, else its own name.
    static string Key(string flag)
    {
        return Aliases.ContainsKey(flag) ? Aliases[flag] : flag;
    }

    // A rule is name,proto,hostip,hostport,guestip,guestport; as in VirtualBox, the name is everything before the
    // first comma and a port is read from its leading digits.
    static void NatRule(Machine m, List<string> v)
    {
        var rules = m.All("Forwarding");
        if (v[0] == "delete")
        {
            var rule = rules.FirstOrDefault(r => r.GetAttribute("rule").Split(',')[0] == v[1])
                ?? throw new VBoxException("E_INVALIDARG", "NATEngineWrap", "A NAT rule of this name does not exist");
            m.Hw.RemoveChild(rule);
            return;
        }
        string[] f = v[0].Split(',');
        if (f.Length != 6 || (f[1].Trim().ToLower() != "tcp" && f[1].Trim().ToLower() != "udp"))
            throw VBoxException.Syntax("Missing or invalid argument to '--natpf1'.");
        if (rules.Any(r => r.GetAttribute("rule").Split(',')[0] == f[0].Trim()))
            throw new VBoxException("E_INVALIDARG", "NATEngineWrap", "A NAT rule of this name already exists");
        Func<string, string> port = s => Regex.Match(s.Trim(), "^[0-9]*").Value.PadLeft(1, '0');
        ((XmlElement)m.Hw.AppendChild(m.Doc.CreateElement("Forwarding"))).SetAttribute("rule",
            string.Join(",", f[0].Trim(), f[1].Trim().ToLower(), f[2].Trim(), port(f[3]), f[4].Trim(), port(f[5])));
    }

    // As VirtualBox does, a folder and settings file named after the machine are renamed with it.
    static void Rename(Machine m, string name)
    {
        string dir = m.Dir, parent = Path.GetDirectoryName(dir), old = m.File;
        bool moveDir = Path.GetFileName(dir) == m.Name && !Directory.Exists(Path.Combine(parent, name));
        m.M.SetAttribute("name", name);
        File.Move(old, Path.Combine(dir, name + ".vbox"));
        if (moveDir)
            Directory.Move(dir, Path.Combine(parent, name));
        m.File = Path.Combine(moveDir ? Path.Combine(parent, name) : dir, name + ".vbox");
        foreach (XmlElement e in Entries().Where(e => e.GetAttribute("src") == old))
            e.SetAttribute("src", m.File);
        SaveReg();
    }

    static void SetExtraData(Machine m, string key, string value)
    {
        var data = m.Child(m.M, "ExtraData");
        var item = m.All("ExtraDataItem", data).FirstOrDefault(e => e.GetAttribute("name") == key);
        if (value == "")
        {
            if (item != null)
                data.RemoveChild(item);
            return;
        }
        if (item == null)
        {
            item = (XmlElement)data.AppendChild(m.Doc.CreateElement("ExtraDataItem"));
            item.SetAttribute("name", key);
        }
        item.SetAttribute("value", value);
    }

    static void StorageAttach(Machine m, XmlElement ctl, string port, string device, string type, string medium)
    {
        var old = m.All("AttachedDevice", ctl).FirstOrDefault(x => x.GetAttribute("port") == port && x.GetAttribute("device") == device);
        string devType = type == "dvddrive" ? "DVD" : type == "hdd" ? "HardDisk" : old != null ? old.GetAttribute("type") : "HardDisk";
        XmlElement image = null;
        if (medium != "none" && medium != "emptydrive")
        {
            image = m.Medium(medium);
            if (image == null && !File.Exists(medium))
                throw new VBoxException("VBOX_E_FILE_ERROR", "MediumWrap", string.Format("Could not find file for the medium '{0}' (VERR_FILE_NOT_FOUND)", Path.GetFullPath(medium)));
            image = image ?? m.AddMedium(medium, devType == "DVD");
        }
        if (old != null)
            ctl.RemoveChild(old);
        if (medium == "none")
            return;
        var dev = (XmlElement)ctl.AppendChild(m.Doc.CreateElement("AttachedDevice"));
        dev.SetAttribute("type", devType);
        dev.SetAttribute("port", port);
        dev.SetAttribute("device", device);
        if (image != null)
            ((XmlElement)dev.AppendChild(m.Doc.CreateElement("Image"))).SetAttribute("uuid", image.GetAttribute("uuid"));
    }

    static void SharedFolder(Machine m, string op, string name)
    {
        m.Unlocked();
        var folder = m.All("SharedFolder").FirstOrDefault(f => f.GetAttribute("name") == name);
        if (op == "remove")
            m.Hw.RemoveChild(folder ?? throw new VBoxException("VBOX_E_OBJECT_NOT_FOUND", "MachineWrap", string.Format("Could not find a shared folder named '{0}'.", name)));
        else
            throw VBoxException.Syntax(string.Format("Invalid parameter '{0}'", op));
    }

    // Snapshots nest as in a .vbox file: each Snapshot holds a copy of Hardware and its children under Snapshots.
    static void Snapshot(Machine m, string op, string name)
    {
        var all = m.M.GetElementsByTagName("Snapshot").OfType<XmlElement>().ToList();
        string current = m.M.GetAttribute("currentSnapshot");
        if (op == "take")
        {
            var s = m.Doc.CreateElement("Snapshot");
            string id = NewId();
            s.SetAttribute("uuid", id);
            s.SetAttribute("name", name);
            s.SetAttribute("timeStamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            s.AppendChild(m.Hw.CloneNode(true));
            var parent = all.FirstOrDefault(e => e.GetAttribute("uuid") == current);
            if (parent == null)
                m.M.InsertBefore(s, m.Hw);
            else
                m.Child(parent, "Snapshots").AppendChild(s);
            m.M.SetAttribute("currentSnapshot", id);
            Console.Error.WriteLine(Progress);
            Console.WriteLine("Snapshot taken. UUID: " + id.Trim('{', '}'));
            return;
        }
        var snap = all.FirstOrDefault(e => e.GetAttribute("name") == name || e.GetAttribute("uuid").Trim('{', '}') == name.Trim('{', '}'))
            ?? throw new VBoxException("VBOX_E_OBJECT_NOT_FOUND", "MachineWrap", string.Format("Could not find a snapshot named '{0}'", name));
        if (op == "restore")
        {
            if (m.State == "running")
                throw new VBoxException("VBOX_E_INVALID_VM_STATE", "MachineWrap", string.Format("Cannot delete the current state of the running machine (machine state: {0})", StateName(m.State)));
            Console.WriteLine("Restoring snapshot '{0}' ({1})", snap.GetAttribute("name"), snap.GetAttribute("uuid").Trim('{', '}'));
            m.M.ReplaceChild(snap["Hardware"].CloneNode(true), m.Hw);
            m.M.SetAttribute("currentSnapshot", snap.GetAttribute("uuid"));
        }
        else if (op == "delete")
        {
            int kids = snap["Snapshots"] == null ? 0 : m.All("Snapshot", snap["Snapshots"]).Count;
            if (kids > 1)
                throw new VBoxException("VBOX_E_INVALID_OBJECT_STATE", "MachineWrap", string.Format("Cannot delete snapshot '{0}' ({1}) because it has {2} child snapshots, which is more than the one snapshot allowed for deletion", name, snap.GetAttribute("uuid").Trim('{', '}'), kids));
            XmlNode container = snap.ParentNode;
            if (snap["Snapshots"] != null)
                foreach (XmlElement kid in m.All("Snapshot", snap["Snapshots"]))
                    container.InsertBefore(kid, snap);
            container.RemoveChild(snap);
            if (snap.GetAttribute("uuid") == current)
            {
                if (container == m.M)
                    m.M.RemoveAttribute("currentSnapshot");
                else
                    m.M.SetAttribute("currentSnapshot", ((XmlElement)container.ParentNode).GetAttribute("uuid"));
            }
        }
        else
            throw VBoxException.Syntax(string.Format("Invalid parameter '{0}'", op));
        Console.Error.WriteLine(Progress);
    }

    // A new machine folder under the home, with the default settings and no storage yet.
    static Machine Create(string name, string os)
    {
        string dir = Path.Combine(Home, name), file = Path.Combine(dir, name + ".vbox");
        if (File.Exists(file))
            throw new VBoxException("VBOX_E_FILE_ERROR", "MachineWrap", string.Format("Machine settings file '{0}' already exists", file));
        Directory.CreateDirectory(dir);
        var m = new Machine { File = file };
        m.Doc.LoadXml("<VirtualBox version=\"1.19-windows\"><Machine><MediaRegistry><HardDisks/><DVDImages/></MediaRegistry><ExtraData/><Hardware/></Machine></VirtualBox>");
        m.M.SetAttribute("uuid", NewId());
        m.M.SetAttribute("name", name);
        m.M.SetAttribute("OSType", os);
        m.Hw.SetAttribute("uuid", m.M.GetAttribute("uuid"));
        foreach (string kv in Defaults.Split(' '))
            m.Set(kv.Split('=')[0], kv.Split('=')[1]);
        m.Set("macaddress1", NewMac());
        m.Set("effparavirtprovider", os.StartsWith("Windows") ? "hyperv" : "kvm");
        m.State = "poweroff";
        return m;
    }

    // A copy of an element without namespaces, so that a .vbox file read by plain paths such as
    // VirtualBox/Machine/Hardware finds it.
    static XmlElement Copy(XmlDocument doc, XmlElement from)
    {
        var e = doc.CreateElement(from.LocalName);
        foreach (XmlAttribute a in from.Attributes)
            if (a.Prefix != "xmlns" && a.Name != "xmlns")
                e.SetAttribute(a.LocalName, a.Value);
        foreach (XmlNode n in from.ChildNodes)
            e.AppendChild(n is XmlElement ? Copy(doc, (XmlElement)n) : (XmlNode)doc.CreateTextNode(n.Value));
        return e;
    }

    static string Attr(XmlElement e, string localName)
    {
        return e == null ? null : e.Attributes.OfType<XmlAttribute>().Where(a => a.LocalName == localName).Select(a => a.Value).FirstOrDefault();
    }

    // The .ova is a tar holding the .ovf, whose vbox:OSType names the guest type and whose vbox:Machine (uuid) and
    // its Hardware (uuid, and optionally the settings this stand-in exports) describe the machine; its disks are the
    // DiskSection's Disk elements (vbox:uuid) through References/File hrefs. The new machine gets a new uuid and keeps
    // the hardware uuid (else the machine uuid) of the .ovf.
    static void Import(string ova, string name)
    {
        if (!File.Exists(ova))
            throw new VBoxException("VBOX_E_FILE_ERROR", "ApplianceWrap", string.Format("Appliance read failed\nFile not found: {0} (VERR_FILE_NOT_FOUND)", Path.GetFullPath(ova)));
        var entries = Tar.List(ova);
        var ovfEntry = entries.FirstOrDefault(e => e.Name.EndsWith(".ovf", StringComparison.OrdinalIgnoreCase))
            ?? throw new VBoxException("VBOX_E_FILE_ERROR", "ApplianceWrap", string.Format("Appliance read failed\nNo OVF descriptor found in '{0}'", Path.GetFullPath(ova)));
        var ovf = new XmlDocument();
        using (var ms = new MemoryStream())
        {
            Tar.Extract(ova, ovfEntry, ms);
            ms.Position = 0;
            ovf.Load(ms);
        }
        Func<string, XmlElement> first = n => (XmlElement)ovf.SelectSingleNode("//*[local-name()='" + n + "']");
        string os = first("OSType") != null ? first("OSType").InnerText.Trim() : "Other";
        var vm = first("Machine");
        var hw = vm == null ? null : (XmlElement)vm.SelectSingleNode("*[local-name()='Hardware']");
        Console.Error.WriteLine(Progress);
        Console.WriteLine("Interpreting {0}...", Path.GetFullPath(ova));
        Console.WriteLine("OK.");
        Machine m = Create(name, os);
        m.Hw.SetAttribute("uuid", !string.IsNullOrEmpty(Attr(hw, "uuid")) ? Attr(hw, "uuid") : Attr(vm, "uuid") ?? m.M.GetAttribute("uuid"));
        var disks = new Dictionary<string, string>();
        foreach (XmlElement d in ovf.SelectNodes("//*[local-name()='Disk']"))
        {
            var file = (XmlElement)ovf.SelectSingleNode("//*[local-name()='File'][@*[local-name()='id']='" + Attr(d, "fileRef") + "']");
            var entry = entries.FirstOrDefault(e => e.Name == Attr(file, "href"))
                ?? throw new VBoxException("VBOX_E_FILE_ERROR", "ApplianceWrap", string.Format("Could not find the disk image '{0}' in '{1}'", Attr(file, "href"), Path.GetFullPath(ova)));
            string target = Path.Combine(m.Dir, Path.GetFileName(entry.Name));
            using (var o = File.Create(target))
                Tar.Extract(ova, entry, o);
            disks[(Attr(d, "uuid") ?? target).Trim('{', '}').ToLower()] = m.AddMedium(target, false).GetAttribute("uuid");
            Console.WriteLine("Disk {0}: {1}", disks.Count, target);
        }
        if (hw != null)
        {
            foreach (XmlElement e in hw.ChildNodes.OfType<XmlElement>())
            {
                if (e.LocalName == "Setting")
                    m.Set(e.GetAttribute("name"), e.GetAttribute("value"));
                else
                    m.Hw.AppendChild(Copy(m.Doc, e));
            }
            // Images that came with the .ova are mapped to the imported disks; others (such as ISOs) are left out.
            foreach (XmlElement img in m.Hw.SelectNodes("StorageControllers/StorageController/AttachedDevice/Image").OfType<XmlElement>().ToList())
            {
                string key = img.GetAttribute("uuid").Trim('{', '}').ToLower();
                if (disks.ContainsKey(key))
                    img.SetAttribute("uuid", disks[key]);
                else if (((XmlElement)img.ParentNode).GetAttribute("type") == "DVD")
                    img.ParentNode.RemoveChild(img);
                else
                    img.ParentNode.ParentNode.RemoveChild(img.ParentNode);
            }
        }
        if (m.Hw["StorageControllers"] == null)
        {
            var ctl = (XmlElement)m.Child(m.Hw, "StorageControllers").AppendChild(m.Doc.CreateElement("StorageController"));
            ctl.SetAttribute("name", "IDE");
            ctl.SetAttribute("type", "PIIX4");
            ctl.SetAttribute("PortCount", "2");
            int n = 0;
            foreach (string id in disks.Values.Take(2))
                StorageAttach(m, ctl, "0", (n++).ToString(), "hdd", id);
            StorageAttach(m, ctl, "1", "0", "dvddrive", "emptydrive");
        }
        var extra = vm == null ? null : (XmlElement)vm.SelectSingleNode("*[local-name()='ExtraData']");
        if (extra != null)
            m.M.ReplaceChild(Copy(m.Doc, extra), m.M["ExtraData"]);
        m.Save();
        Register(m);
        Console.Error.WriteLine(Progress);
        Console.WriteLine("Successfully imported the appliance.");
    }

    // The .ova written is a tar of <ova name>.ovf (in the form Import reads, with this machine's Hardware and
    // ExtraData inside vbox:Machine) followed by the attached hard disks as <machine>-diskNNN.vmdk.
    static void Export(Machine m, string ova)
    {
        var files = new List<KeyValuePair<string, string>>();
        var refs = new StringBuilder();
        var disks = new StringBuilder();
        foreach (XmlElement img in m.Hw.SelectNodes("StorageControllers/StorageController/AttachedDevice[@type='HardDisk']/Image"))
        {
            var medium = m.Medium(img.GetAttribute("uuid"));
            string path = m.FullPath(medium.GetAttribute("location")), href = string.Format("{0}-disk{1:000}.vmdk", m.Name, files.Count + 1);
            files.Add(new KeyValuePair<string, string>(href, path));
            refs.AppendFormat("<File ovf:id=\"file{0}\" ovf:href=\"{1}\"/>", files.Count, SecurityElement.Escape(href));
            disks.AppendFormat("<Disk ovf:capacity=\"{0}\" ovf:diskId=\"vmdisk{1}\" ovf:fileRef=\"file{1}\" ovf:format=\"http://www.vmware.com/interfaces/specifications/vmdk.html#streamOptimized\" vbox:uuid=\"{2}\"/>",
                new FileInfo(path).Length, files.Count, medium.GetAttribute("uuid").Trim('{', '}'));
        }
        string ns = "http://schemas.dmtf.org/ovf/envelope/1", name = SecurityElement.Escape(m.Name), os = m.M.GetAttribute("OSType");
        var doc = new XmlDocument();
        doc.LoadXml("<Envelope ovf:version=\"1.0\" xml:lang=\"en-US\" xmlns=\"" + ns + "\" xmlns:ovf=\"" + ns + "\" xmlns:vbox=\"http://www.virtualbox.org/ovf/machine\">" +
            "<References>" + refs + "</References><DiskSection><Info>List of the virtual disks used in the package</Info>" + disks + "</DiskSection>" +
            "<VirtualSystem ovf:id=\"" + name + "\"><Info>A virtual machine</Info><OperatingSystemSection ovf:id=\"1\">" +
            "<Info>The kind of installed guest operating system</Info><vbox:OSType ovf:required=\"false\">" + os + "</vbox:OSType></OperatingSystemSection>" +
            "<vbox:Machine ovf:required=\"false\" version=\"1.19-windows\" uuid=\"{" + m.Uuid + "}\" name=\"" + name + "\" OSType=\"" + os + "\">" +
            "<ovf:Info>Complete VirtualBox machine configuration in VirtualBox format</ovf:Info></vbox:Machine></VirtualSystem></Envelope>");
        var vm = doc.GetElementsByTagName("vbox:Machine")[0];
        vm.AppendChild(Copy(doc, m.M["ExtraData"]));
        vm.AppendChild(Copy(doc, m.Hw));
        string ovf = Path.GetTempFileName();
        using (var w = XmlWriter.Create(ovf, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            doc.Save(w);
        files.Insert(0, new KeyValuePair<string, string>(Path.GetFileNameWithoutExtension(ova) + ".ovf", ovf));
        Tar.Write(ova, files);
        File.Delete(ovf);
        Console.Error.WriteLine(Progress);
        Console.WriteLine("Successfully exported 1 machine(s).");
    }

    // As clonevm's default "machine" mode: the current state only, with new uuids, copied disks and new MAC addresses.
    static void CloneVM(Machine src, string name, bool register)
    {
        Machine c = Create(name, src.M.GetAttribute("OSType"));
        string id = c.M.GetAttribute("uuid");
        c.Doc = (XmlDocument)src.Doc.Clone();
        foreach (XmlElement s in c.All("Snapshot", c.M))
            c.M.RemoveChild(s);
        c.M.RemoveAttribute("currentSnapshot");
        c.M.SetAttribute("uuid", id);
        c.M.SetAttribute("name", name);
        c.Hw.SetAttribute("uuid", id);
        c.State = "poweroff";
        foreach (XmlElement dvd in c.M.SelectNodes("MediaRegistry/DVDImages/Image"))
            dvd.SetAttribute("location", src.FullPath(dvd.GetAttribute("location")));
        c.M["MediaRegistry"].ReplaceChild(c.Doc.CreateElement("HardDisks"), c.M["MediaRegistry"]["HardDisks"]);
        int n = 0;
        foreach (XmlElement img in c.Hw.SelectNodes("StorageControllers/StorageController/AttachedDevice[@type='HardDisk']/Image"))
        {
            string from = src.FullPath(src.Medium(img.GetAttribute("uuid")).GetAttribute("location"));
            string to = Path.Combine(c.Dir, string.Format("{0}-disk{1}{2}", name, ++n, Path.GetExtension(from)));
            File.Copy(from, to);
            img.SetAttribute("uuid", c.AddMedium(to, false).GetAttribute("uuid"));
        }
        foreach (XmlElement mac in c.All("Setting").Where(s => Regex.IsMatch(s.GetAttribute("name"), "^macaddress[0-9]$")))
            mac.SetAttribute("value", NewMac());
        c.Save();
        if (register)
            Register(c);
        Console.Error.WriteLine(Progress);
        Console.WriteLine("Machine has been successfully cloned as \"{0}\"", name);
    }

    static void RegisterVM(string file)
    {
        string path = Path.GetFullPath(file);
        if (!File.Exists(path))
            throw new VBoxException("VBOX_E_FILE_ERROR", "VirtualBoxWrap", string.Format("Runtime error opening '{0}' for reading: -102 (File not found.).", path));
        Register(Machine.Load(path));
    }

    // With --delete the hard disks, the settings file, logs and snapshots go too, and the folder once empty.
    static void UnregisterVM(Machine m, bool delete)
    {
        if (m.State == "running")
            throw new VBoxException("VBOX_E_INVALID_OBJECT_STATE", "MachineWrap", string.Format("Cannot unregister the machine '{0}' while it is locked", m.Name));
        foreach (XmlElement e in Entries().Where(e => e.GetAttribute("src") == m.File))
            e.ParentNode.RemoveChild(e);
        SaveReg();
        if (!delete)
            return;
        foreach (XmlElement disk in m.M.SelectNodes("MediaRegistry/HardDisks/HardDisk"))
            File.Delete(m.FullPath(disk.GetAttribute("location")));
        File.Delete(m.File);
        File.Delete(m.File + "-prev");
        foreach (string sub in new[] { "Logs", "Snapshots" })
            if (Directory.Exists(Path.Combine(m.Dir, sub)))
                Directory.Delete(Path.Combine(m.Dir, sub), true);
        if (!Directory.EnumerateFileSystemEntries(m.Dir).Any())
            Directory.Delete(m.Dir);
        Console.Error.WriteLine(Progress);
    }

    static void ShowHDInfo(string id)
    {
        foreach (XmlElement e in Entries().Where(e => File.Exists(e.GetAttribute("src"))))
        {
            Machine m = Machine.Load(e.GetAttribute("src"));
            var disk = m.Medium(id);
            if (disk == null || disk.Name != "HardDisk")
                continue;
            string path = m.FullPath(disk.GetAttribute("location"));
            long mb = File.Exists(path) ? new FileInfo(path).Length / (1024 * 1024) : 0;
            Console.WriteLine("UUID:           " + disk.GetAttribute("uuid").Trim('{', '}'));
            Console.WriteLine("Parent UUID:    base");
            Console.WriteLine("State:          " + (File.Exists(path) ? "created" : "inaccessible"));
            Console.WriteLine("Type:           normal (base)");
            Console.WriteLine("Location:       " + path);
            Console.WriteLine("Storage format: " + disk.GetAttribute("format"));
            Console.WriteLine("Format variant: dynamic default");
            Console.WriteLine("Capacity:       {0} MBytes", mb);
            Console.WriteLine("Size on disk:   {0} MBytes", mb);
            Console.WriteLine("Encryption:     disabled");
            Console.WriteLine("In use by VMs:  {0} (UUID: {1})", m.Name, m.Uuid);
            return;
        }
        throw new VBoxException("VBOX_E_FILE_ERROR", "MediumWrap", string.Format("Could not find file for the medium '{0}' (VERR_FILE_NOT_FOUND)", Path.GetFullPath(id)));
    }
}
