/*
 * Drives the VirtualBox command-line tool: each public method builds an argument array for one
 * VBoxManage subcommand, runs it through the inherited Run with CommandPath, and most turn a
 * nonzero exit code into a VBoxManageException. A few members also parse the tool's text output
 * from OutputText or OutTextCollection: the version string, the VM and NAT network lists, and the
 * machine-readable VM info. ShowVMInfo fills the shared DicVMInfo, which StopVM and
 * GracefulShutdown read right after calling it, so the dictionary only reflects the most recent
 * call. CloneVM and ImportOVA leave the generated VM name in TempVMGuid, and StopVM may overwrite
 * OutputText with its own status message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Threading;
using log4net;

using System.Reflection;
using System.Xml.Serialization;
using SbxWizard.Libs.sandbox;
using SbxWizard.Libs.virtualbox.VBoxExcepstion;
using System.Text.RegularExpressions;


namespace SbxWizard.Libs.virtualbox
{
    #region VBoxManage  API
    public class VBoxManage : VBoxAPI
    {
        #region Private Members
        private static readonly  ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region cmd constant Members
        /* command */
        public string[] ARG_VERSION = { "-version" };
        public string[] ARG_LIST_VMS = { "list", "vms" };
        public string[] ARG_LIST_NATNETS = { "list", "natnets" };
        #endregion

        #region VBox Attributes

        /// <summary>
        /// Set by CloneVM and ImportOVA before their command runs, so it holds the attempted name
        /// even if the clone or import then fails.
        /// </summary>
        public string TempVMGuid { get; set; }

        public override string CommandName
        {
            get { return "VBoxManage.exe"; }
        }

        public string Version
        {
            get
            {
                // Each read of this property starts a new VBoxManage process; nothing is cached.
                int iRet = Run(null, CommandPath, ARG_VERSION);
                if (iRet == 0)
                {
                    // The pattern takes runs of digits joined by dots, e.g. output "1.2.3r45"
                    // yields the single match "1.2.3", because "r45" has no dot after it.
                    MatchCollection matches = Regex.Matches(OutputText, @"\d+(?:\.\d+)+", RegexOptions.IgnoreCase);
                    // Zero matches or several dotted numbers in the output both end in the
                    // exception below, as does a nonzero exit code.
                    if (matches.Count == 1)
                    {
                        return matches[0].Value;
                    }
                }
                throw new VBoxManageException("Cannot get Vbox version");
            }
        }

        private List<string> listvms = new List<string>();

        /// <summary>
        /// The same list instance is cleared and refilled on every read, so a reference kept from
        /// an earlier read changes too.
        /// </summary>
        public List<string> ListVMs
        {
            get
            {
                int iRet = Run(null, CommandPath, ARG_LIST_VMS);
                if (iRet != 0)
                {
                    throw new VBoxManageException("Execute vboxmange list vms failed");
                }
                listvms.Clear();
                // Each VM line ends with its braced id, so splitting on '}' gives one piece per VM
                // plus a trailing whitespace piece that is skipped.
                foreach (string str in OutputText.Split('}'))
                {
                    if (string.IsNullOrWhiteSpace(str))
                        continue;
                    // The lookbehind captures an opening quote and the lazy match stops at the
                    // next identical quote, so a piece such as "A00" {id gives A00; a piece
                    // without quotes adds an empty string.
                    string vm = Regex.Match(str, "(?<=([\\\"])).*?(?=\\1)").Value;
                    listvms.Add(vm);
                }

                return listvms;
            }
        }

        private List<string> listnatnets = new List<string>();

        public List<string> ListNatNets
        {
            get
            {
                // Reading Version runs the tool once more before the list command, and throws if
                // the version cannot be read.
                Version v = new Version(Version);
                string nameKey = "NetworkName";
                // From 7.0 on the list output labels the name field "Name"; older versions use
                // "NetworkName".
                if (v.CompareTo(new Version("7.0")) >= 0)
                {
                    nameKey = "Name";
                }

                int iRet = Run(null, CommandPath, ARG_LIST_NATNETS);
                if (iRet != 0)
                {
                    throw new VBoxManageException("Execute vboxmange list natnets failed");
                }

                listnatnets.Clear();
                // Only lines with exactly one colon are kept, so a value that itself contains ':'
                // is dropped; the key is compared untrimmed, e.g. "Name:   net1" gives ["Name", "
                // net1"] and adds "net1".
                foreach(string[] pair in OutputText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)
                        .Select(x => x.Split(':')).Where(x=>x.Length == 2))
                {
                    if(pair[0] == nameKey )
                    {
                        listnatnets.Add(pair[1].Trim());
                    }
                    
                }

                return listnatnets;
            }
        }

        /// <summary>
        /// Replaced with a new dictionary by ShowVMInfo and StopVM; values keep the quotes from the
        /// machine-readable output, which is why readers strip them.
        /// </summary>
        public Dictionary<string, string> DicVMInfo { get; set; }

        #endregion

        #region Public Fuctions
        public VBoxManage():base()
        {
        }

        /// <summary>
        /// A null or empty home leaves the base class's VBoxHome as it is.
        /// </summary>
        public VBoxManage(string VBoxHome):base()
        {
            if (!string.IsNullOrEmpty(VBoxHome))
            {
                this.VBoxHome = VBoxHome;
            }
        }
        // Start a specified VM
        public void StartVM(string sourcevm)
        {
            string[] arg_control_startvm =
            {
                "startvm", sourcevm /*A00*/
            };

            int iRet = Run(null, CommandPath, arg_control_startvm);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to start {0}", sourcevm));
            }
        }

        // discard a specified VM (Thaw a VM)
        public void DiscardVM(string sourcevm)
        {
            string[] arg_discardstate =
            {
                "discardstate", sourcevm /*A00*/
            };

            // The exit code is ignored, so a failed discard raises no exception.
            Run(null, CommandPath, arg_discardstate);
        }

        //Stop a specified VM
        public void StopVM(string sourcevm)
        {
            // Up to three attempts to read the machine info; after three failures DicVMInfo is
            // empty, so the poweroff is sent and its failure reported.
            DicVMInfo = new Dictionary<string, string>();
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    ShowVMInfo(sourcevm);
                }
                catch (VBoxManageException)
                {
                    continue;
                }
                break;
            }
            

            // The state check lowercases the value, so these must stay lowercase.
            string[] liveStates = {"running","paused","stuck"};


            // If no VMState was read, the condition is false and the poweroff below is still sent.
            if (DicVMInfo.ContainsKey("VMState") && !liveStates.Contains(DicVMInfo["VMState"].Replace("\"", "").ToLower()))
            {
                // Callers read OutputText for the result, so a stop that did nothing adds this
                // message to the tool output.
                OutputText = string.Format("{0} already stopped", sourcevm);
                return;
            }


            string[] arg_control_stopvm =
            {
                "controlvm", sourcevm /*A00*/, "poweroff"
            };

            int iRet = Run(null, CommandPath, arg_control_stopvm);
            // A failed poweroff whose output reports an invalid machine state is treated as
            // already stopped rather than as an error.
            if (iRet != 0)
            {
                //VBoxManage: error: Machine in invalid state 1 -- powered off
                if (!OutputText.Contains("Invalid machine state"))
                {
                    throw new VBoxManageException(string.Format("Failed to stop {0}", sourcevm));
                }
                else
                {
                    OutputText = string.Format("{0} already stopped", sourcevm);
                }
                
            }
        }

        //UnRegistervm a specified VM
        public void UnRegistervm(string sourcevm)
        {
            string[] arg_control_unregister_vm =
            {
                "unregistervm", sourcevm /*A00*/
            };

            int iRet = Run(null, CommandPath, arg_control_unregister_vm);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to unregistervm {0}", sourcevm));
            }
        }

        //Registervm a specified VM vboxfile
        public void Registervm(string vboxfile)
        {
            string[] arg_registervm =
            {
                "registervm", vboxfile /*A00*/
            };

            int iRet = Run(null, CommandPath, arg_registervm);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to registervm {0}", vboxfile));
            }
        }
        /// <summary>
        /// Show Vm Information
        /// </summary>
        /// <param name="sourcevm"></param>
        public void ShowVMInfo(string sourcevm)
        {
            string[] arg_show_vmino =
            {
                "showvminfo", sourcevm, "--machinereadable"
            };

            // On failure DicVMInfo keeps whatever the previous call left in it.
            int iRet = Run(null, CommandPath, arg_show_vmino);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to showvminfo {0}", sourcevm));
            }

            // A fresh dictionary per call, so keys from an earlier VM never carry over.
            DicVMInfo = new Dictionary<string, string>();
            var CfgFile = "";
            // Lines are split on '='; a line with no '=' or with more than one is skipped, so
            // values containing '=' never reach the dictionary.
            foreach(string[] pair in OutTextCollection.Select(x =>x.Split('=')).Where(x => x.Length == 2))
            {
                // For a repeated key the first value is kept.
                if (!DicVMInfo.ContainsKey(pair[0]))
                    DicVMInfo.Add(pair[0], pair[1]);
                // Any key containing "CfgFile" sets the path, the last such line winning; quotes
                // are stripped and doubled backslashes collapsed, e.g. "C:\\vms\\a.vbox" becomes
                // C:\vms\a.vbox.
                if(pair[0].Contains("CfgFile"))
                {
                    CfgFile = pair[1].Replace("\"", "").Replace("\\\\", "\\");
                }
                      
            }

            // Without a config path the TPM type cannot be read, so the call fails even though the
            // other info was parsed.
            if (string.IsNullOrEmpty(CfgFile))
            {
                throw new VBoxManageException(string.Format("Failed to get config file of {0}", sourcevm));
            }
                

            // The "tpm" entry comes from the VM's XML config file rather than from the tool
            // output.
            var tpm = parseTPMType(CfgFile, sourcevm);
            DicVMInfo.Add("tpm", tpm);
        }

        public void ShowHDInfo(string diskpath)
        {
            string[] arg_showhdino =
            {
                "showhdinfo", diskpath
            };

            // Only the exit code is checked; the disk info is left in the tool output.
            int iRet = Run(null, CommandPath, arg_showhdino);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to arg_showhdinfo {0}", diskpath));
            }
        }

        // Clone a specifie VM
        public void CloneVM(string sourcevm)
        {
            // TempVMGuid holds a timestamp-based name, not a GUID.
            // The name has one-second resolution, so two clones in the same second get the same name.
            TempVMGuid = string.Format("VATool-{0:yyyyMMddHHmmss}", DateTime.Now);

            string[] arg_vm_clone =
            {
                "clonevm", sourcevm, "--name", TempVMGuid, "--register"
            };

            // A nonzero exit leaves TempVMGuid naming a VM that may not exist.
            int iRet = Run(null, CommandPath, 40, arg_vm_clone);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to clone {0}", sourcevm));
            }
        }

        //Give a OVA and clone a VM
        public void ImportOVA(string sourcevm)
        {
            TempVMGuid = string.Format("VATool-{0:yyyyMMddHHmmss}", DateTime.Now);

            // "--vsys 0" applies the following options to the first virtual system in the
            // appliance, and the EULA is accepted so the import does not stop for it.
            string[] arg_vm_import =
            {
                "import",
                sourcevm,
                "--vsys", "0",
                "--eula","accept",
                "--vmname", TempVMGuid,
                "--unit", "9"
            };

            int iRet = Run(null, CommandPath, 40, arg_vm_import);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to import {0}", sourcevm));
            }
        }
        //Export a VM to a OVA
        public void ExportOVA(string sourcevm,string targetova)
        {
            // Any existing file at the target path is removed first, so the export always writes a
            // new file.
            if (File.Exists(targetova))
            {
                File.Delete(targetova);
            }

            string[] arg_vm_export =
            {
                "export", 
                sourcevm, 
                "-o", targetova
            };

            int iRet = Run(null, CommandPath, 40, arg_vm_export);
            if (iRet != 0)
            {
                // The tool output is put into the message so the cause of the failure is visible
                // to the caller.
                throw new VBoxManageException(string.Format("Failed to export {0} to {1}, output:{2}", sourcevm, targetova,OutputText));
            }
        }

        //Modify VM settings 
        //USB, USBEhcp, Audio, Clipboard shared folder, display, 
        public void ApplyVMSetting(string sourcevm, VMSetting vmsetting)
        {
            if (vmsetting == null)
                return;

            //& "C:\Program Files\Oracle\VirtualBox\VBoxManage" modifyvm "H0" --vram 32
            string[] arg_modifyvm =
            {
                "modifyvm", sourcevm /*A00*/, "--" + vmsetting.ModifyvmItem, vmsetting.Value
            };

            // The option is built from ModifyvmItem, e.g. ModifyvmItem "vram" and Value "32" give
            // modifyvm vm --vram 32; the error message below shows Item instead.
            int iRet = Run(null, CommandPath, arg_modifyvm);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to Apply {0} settings [--{1} {2}]", sourcevm, vmsetting.Item, vmsetting.Value));
            }
        }

        // Modify VM extra data 
        // arg_setextradata = { "setextradata", "A00", "VBoxInternal/Devices/ahci/0/Config/Firmware", "SATA" };
        // VBoxManage setextradata "vmname" "VBoxInternal/Devices/ahci/0/Config/Model" "VBOX HARDDISK "
        public void ApplyHWItem(string sourcevm, HardwareItem hwitem,bool reset)
        {
            if (hwitem == null)
                return;
            // An empty Value returns here even when reset is true, so a reset only goes through
            // for items that carry a value.
            if (string.IsNullOrEmpty(hwitem.Value))
                return;

            // The key is built from Device and Name, e.g. Device "ahci" and Name "Model" give
            // VBoxInternal/Devices/ahci/0/Config/Model; reset sends an empty value in place of
            // hwitem.Value.
            string[] arg_setextradata =
            {
                "setextradata", sourcevm, 
                string.Format("VBoxInternal/Devices/{0}/0/Config/{1}",hwitem.Device,hwitem.Name),
                (reset?"":hwitem.Value)
            };

            int iRet = Run(null, CommandPath, arg_setextradata);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to Apply {0} hardware item [--{1} {2}]", sourcevm, hwitem.Name, hwitem.Value));
            }
        }

        //Set extra data for m
        public void SetExtradata(string sourcevm, string item,string value)
        {
            // Only the key is checked; a null or empty value is passed to the tool as it is.
            if(string.IsNullOrEmpty(item))
                return ;

            string[] arg_setextradata =
            {
                "setextradata", sourcevm, 
                item,value 
            };

            int iRet = Run(null, CommandPath, arg_setextradata);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to set {0} extradata {1} {2}]", sourcevm, item, value));
            }
        }

        // Modify VM cpu vendor id
        //& "C:\Program Files\Oracle\VirtualBox\VBoxManage" modifyvm "H1" 
        //  --cpuidset 80000004 2E303047 48207A48 7A2D7A48 20200040
        //  --cpuidset 80000003 6C726F77 68742065 202C7365 20202020 
        //  --cpuidset 80000002 35202020 2E332030 7A484730 20202020 
        public void ApplyCPUBrand(string sourcevm, Dictionary<string, List<string>> ins_mapping)
        {
            // Anything other than exactly three leaves, each with four register values, returns
            // without changing the VM and without an error.
            if (ins_mapping.Count != 3)
                return;

            foreach (string i_id in new[] { "80000002", "80000003", "80000004" })
            {
                if (!ins_mapping.Keys.Contains(i_id))
                    return;
                if (ins_mapping[i_id].Count != 4)
                    return;
            }

            // One cpuidset command per leaf in dictionary order; a failure throws after the
            // earlier leaves are already applied.
            foreach (var pair in ins_mapping)
            {
                List<String> lsCmd = new List<string>()
                {             
                    "modifyvm", sourcevm,//A00
                    "--cpuidset", pair.Key
                };
                lsCmd.AddRange(pair.Value);
                int iRet = Run(null, CommandPath, lsCmd.ToArray());
                if (iRet != 0)
                {
                    throw new VBoxManageException(string.Format("Failed to Apply {0} cpuid [--{1} {2}]", sourcevm, pair.Key, string.Join(",",pair.Value.ToArray() )));
                }
            }
        }

        public void RemoveCPUBrand( string sourcevm)
        {
            // Clears every CPUID override on the VM, not only those set by ApplyCPUBrand.
            string[] arg_cpuidremoveall =
            {
                "modifyvm", sourcevm /*A00*/, "--cpuidremoveall"
            };

            int iRet = Run(null, CommandPath, arg_cpuidremoveall);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to remove {0} cpu id", sourcevm));
            }
        }

        public void RemoveSharedFolder(string sourcevm, List<string> sharedfolders)
        {
            // Folders are removed in list order and the first failure throws, leaving the earlier
            // ones already removed; an empty list does nothing.
            foreach (string name in sharedfolders)
            {
                string[] arg_remove_sharedfolder =
                {
                    "sharedfolder", "remove", sourcevm, 
                    "--name",name
                };

                int iRet = Run(null, CommandPath, arg_remove_sharedfolder);
                if (iRet != 0)
                {
                    throw new VBoxManageException(string.Format("Failed to remove {0} shared folder {1}", sourcevm,name));
                }
            }  
        }

        public bool GracefulShutdown(string sourcevm)
        {
            // Up to ten rounds, each starting with a fresh state read; a normal round waits about
            // 22 seconds, so the loop can run for several minutes.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    ShowVMInfo(sourcevm);

                    // The extra ten-second wait after poweroff gives the VM time to settle before
                    // true is returned.
                    if (DicVMInfo.ContainsKey("VMState") && DicVMInfo["VMState"].Replace("\"", "").ToLower() == "poweroff")
                    {
                        Thread.Sleep(1000 * 10);
                        return true;
                    }

                    // to handle VM saved state configures when app user saved a VM state previouslly
                    if (DicVMInfo.ContainsKey("VMState") && DicVMInfo["VMState"].Replace("\"", "").ToLower() == "saved")
                    {
                        // A saved state is discarded and the loop moves straight to the next
                        // round, which should then see poweroff.
                        DiscardVM(sourcevm);
                        Thread.Sleep(1000 * 2);
                        continue;
                    }


                    // app sometimes cannot get correct VM state, so we send & press "Power Button" at first
                    Thread.Sleep(2000);
                    string[] arg_acpipowerbutton = { "controlvm", sourcevm, "acpipowerbutton" };
                    // The power button is pressed in every round that did not find poweroff or
                    // saved, as the state read may be out of date.
                    Run(null, CommandPath, 5, arg_acpipowerbutton);

                    // Only the last round (i == 9) falls back to a forced StopVM; the round's
                    // remaining wait still runs and the loop then ends with false, since no later
                    // round reads the state again.
                    if (i > 8)
                    {
                        StopVM(sourcevm);
                    }
                    Thread.Sleep(1000 * 20);
                }
                catch (VBoxManageException)
                {

                }
            }
            // Reached when no round saw poweroff at its start; exceptions in a round are swallowed
            // and skip that round's waits.
            return false;
        }

        private void ModfiyVM(string sourcevm, List<string[]> argsList)
        {
            // Commands run in list order and the first failing one throws, so later ones never
            // run; despite the name, any subcommand can be passed, such as storageattach or
            // storagectl.
            foreach (string[] arg in argsList)
            {
                int iRet = Run(null, CommandPath, arg);
                if (iRet != 0)
                {
                    throw new VBoxManageException(string.Format("Failed to modify vm {0}: {1}", sourcevm,string.Join(" ",arg)));
                }
            }
        }
        //Remove a specifief VM
        public void DeleteVM(string sourcevm)
        {
            try
            {
                string[] arg_unregister_vm =
                    {
                        "unregistervm", sourcevm, "--delete"
                    };

                // The --delete flag removes the VM's files as well as its registration.
                int iRet = Run(null, CommandPath, arg_unregister_vm);
                if (iRet != 0)
                {
                    throw new VBoxManageException(string.Format("Failed to delete vm {0}", sourcevm));
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        // Modify VM for nat forwarding rules
        // modifyvm "virtual channel name" --nat-rule-hostport  --nat-rule-guestport 
        //eg:VBoxManage modifyvm "J23" --natpf1 "warudo,tcp,,1381,,38189"
        public void AddNATForwardingRule(string sourcevm, int hostPort, int vmPort)
        {
            try
            {
                List<string[]> arg_list = new List<string[]>();
                _log.Info(string.Format("Attempt to add NAT forwarding rule: (host){0} -> {1}(vm)",hostPort,vmPort));

                // Fields are name, protocol, host IP, host port, guest IP, guest port with both
                // IPs left empty, e.g. host 2222 and VM 22 give "vaiptssh,tcp,,2222,,22" on NAT
                // adapter 1.
                string nfr = string.Format("vaiptssh,tcp,,{0},,{1}",hostPort,vmPort);
                arg_list.Add(new[] { "modifyvm", sourcevm, "--natpf1", nfr });

                ModfiyVM(sourcevm, arg_list);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // remove the specifief VM nat forwarding rule
        // eg:VBoxManage modifyvm "J23" --natpf1 delete "AccessVM"
        public void RemoveNATForwardingRule(string sourcevm)
        {
            try
            {
                List<string[]> arg_list = new List<string[]>();

                _log.Info("Attempt to remove NAT forwarding rule: vaiptssh");

                // Deletes by the fixed rule name "vaiptssh", the name AddNATForwardingRule uses.
                arg_list.Add(new[] { "modifyvm", sourcevm, "--natpf1", "delete","vaiptssh" });

                ModfiyVM(sourcevm, arg_list);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //Modify VM serialport
        public void AttachSerialPort(string sourcevm, string serialport)
        {
            try
            {
                List<string[]> arg_list = new List<string[]>();

                //modifyvm "vm_name" --uart1 0x3f8 4 --uartmode1 file "d:\com1.out"
                arg_list.Add(new[] { "modifyvm", sourcevm, "--uart1", "0x3f8", "4" });
                // Runs after the --uart1 command so the port is enabled before its output is
                // routed to the file.
                arg_list.Add(new[] { "modifyvm", sourcevm, "--uartmode1", "file", serialport});
                ModfiyVM(sourcevm, arg_list);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //Set RealTimeClock on VM
        public void SetRealTimeClockUTC(string sourcevm)
        {
            try
            {
                List<string[]> arg_list = new List<string[]>();
                // Makes the VM's real-time clock run in UTC.
                arg_list.Add(new[] { "modifyvm", sourcevm, "--rtcuseutc", "on" });
                ModfiyVM(sourcevm, arg_list);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //Detach the serial port of the specified VM
        public void DetachSerialPort(string sourcevm)
        {
            try
            {
                // The port is switched off first, then its mode is set to disconnected.
                List<string[]> arg_list = new List<string[]>();
                //hs_trace_1 modifyvm "vm_name" --uart1 off
                arg_list.Add(new[] { "modifyvm", sourcevm, "--uart1", "off" });
                //hs_trace_1 modifyvm "vm_name" --uartmode1 disconnected
                arg_list.Add(new[] { "modifyvm", sourcevm, "--uartmode1", "disconnected" });

                ModfiyVM(sourcevm, arg_list);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        //Modify VM attach ISO
        public void AttachISO(string sourcevm, string controller, string isofile)
        {
            try
            {
                List<string[]> arg_list = new List<string[]>();

                _log.Info(string.Format("Attempt to attach {0} to controller {1}", isofile, controller));

                // The controller string is "name-port-device", e.g. "SATA-1-0" gives controller
                // SATA, port 1, device 0; fewer than three parts throws an index exception, and a
                // controller name with '-' in it shifts the fields.
                var inputs = controller.Split('-');
                arg_list.Add(new[] {"storageattach", sourcevm, "--storagectl", inputs[0], "--port", inputs[1], "--type", "dvddrive", "--medium",isofile,"--device",inputs[2] });

                ModfiyVM(sourcevm, arg_list);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //Modify the vm name
        public void ModifyVMName(string sourcevm, string newvm)
        {
            try
            {
                List<string[]> arg_list = new List<string[]>();

                // Renames the VM; later calls must use newvm as its name.
                arg_list.Add(new[] { "modifyvm", sourcevm, "--name", newvm });

                ModfiyVM(sourcevm, arg_list);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //Modify the storage contorllername
        public void ModifyStorageControllerName(string sourcevm, string sorucestoragectl, string newstoragectl)
        {
            try
            {
                List<string[]> arg_list = new List<string[]>();

                // Renames the storage controller from sorucestoragectl to newstoragectl on the
                // given VM.
                arg_list.Add(new[] { "storagectl", sourcevm, "--name", sorucestoragectl, "--rename", newstoragectl });

                ModfiyVM(sourcevm, arg_list);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // Add Nat network
        public void AddNATNetwork(string netname, string c_area_ip_range)
        {
            string[] args_add_natnetwork =
            {
                "natnetwork", "add", "--netname", netname, "--network", c_area_ip_range + "/24","--enable"
            };

            int iRet = Run(null, CommandPath, args_add_natnetwork);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to add natnetwork {0}", netname));
            }
        }

        public void RemoveNATNetwork(string netname)
        {
            string[] args_remove_natnetwork =
            {
                "natnetwork", "remove", "--netname", netname   
            };

            int iRet = Run(null, CommandPath, args_remove_natnetwork);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to remove natnetwork {0}", netname));
            }
        }

        /// <summary>
        /// Brief description: Take a snapshot of the VM
        /// PARAMETERS:
        /// VM_NAME: The name of the VM to be operated;
        /// SNAPSHOT_NAME: The name of the snapshot;
        /// </summary>
        //SNAPSHOT_CREATE_COMMAND VBoxManage snapshot ${VM_NAME} take "${SNAPSHOT_NAME}" >NUL 2>NUL
        public void TakeSnapshot(string sourcevm, string snpname)
        {
            string[] arg_snap =
            {
                "snapshot", sourcevm, "take", snpname
            };

            int iRet = Run(null, CommandPath, arg_snap);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to take a snapshot {0}", snpname));
            }
        }


        /// <summary>
        /// Brief description: Delete a snapshot of the VM
        /// PARAMETERS:
        /// VM_NAME: The name of the VM to be operated;
        /// SNAPSHOT_NAME: The name of the snapshot;
        /// </summary>
        //SNAPSHOT_DELETE_COMMAND VBoxManage snapshot ${VM_NAME} delete "${SNAPSHOT_NAME}" >NUL 2>NUL
        public void DeleteSnapshot(string sourcevm, string snpname)
        {
            string[] arg_snap =
            {
                "snapshot", sourcevm, "delete", snpname
            };

            int iRet = Run(null, CommandPath, arg_snap);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to delete a snapshot {0}", snpname));
            }
        }

        public void RestoreSnapshot(string sourcevm, string snpname)
        {
            string[] arg_snap =
            {
                "snapshot", sourcevm, "restore", snpname
            };

            // Restores the named snapshot of sourcevm.
            int iRet = Run(null, CommandPath, arg_snap);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to restore a snapshot {0}", snpname));
            }
        }

        public void DetachHDD(string vmname, string stoagename, string port, string device)
        {
            // Setting the medium to "none" empties the slot at that port and device.
            string[] arg =
            {
                "storageattach",vmname,"--storagectl",stoagename,
                "--port",port,"--device",device,"--medium","none"
            };

            int iRet = Run(null, CommandPath, arg);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to dettach {0}", vmname));
            }
        }

        //ATTACH_HD_COMMAND "VBoxManage storageattach ${VM_NAME} --storagectl \"${STORAGE_CONTROLLER_NAME}\" --port 1 --medium \"${VPD_FILE}\" --type hdd"
        public void AttachHDD(string vmname, string stoagename, string vdiskuuid, string port, string device)
        {
            // The medium argument is passed as given, so either a disk UUID or a file path reaches
            // the tool.
            string[] arg =
            {
                "storageattach",vmname,"--storagectl",stoagename,
                "--port",port,"--device",device,"--medium",vdiskuuid, "--type", "hdd"
            };

            int iRet = Run(null, CommandPath, arg);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to attach hdd {0} path {1}", vmname,vdiskuuid));
            }
        }

        public void TakeScreenshot(string vmname, string path)
        {
            // Writes the VM's current screen to path as a PNG.
            string[] arg = { "controlvm", vmname, "screenshotpng", path };

            int iRet = Run(null, CommandPath, arg);
            if (iRet != 0)
            {
                throw new VBoxManageException(string.Format("Failed to take a screenshot of VM {0} to path {1}", vmname, path));
            }
        }
        #endregion
        #region Private Functions

        private XmlDocument parseConfigFile(string sCfgFile, string sVMName)
        {

            // A missing file is reported together with the VM name.
            if (!File.Exists(sCfgFile))
            {
                throw new VBoxManageException(string.Format("{0} is not found for {1}", sCfgFile, sVMName));
            }
            XmlDocument xml_doc = null;

            try
            {
                xml_doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                xml_doc.XmlResolver = null;
                xml_doc.Load(sCfgFile);
            }
            catch (Exception ex)
            {
                // Any load or parse error is rethrown as VBoxManageException with the original
                // message.
                throw new VBoxManageException(string.Format("Failed to load {0}. Excaption: {1} ",
                    sCfgFile, ex.Message));
            }

            return xml_doc;
        }

        // tpm types are:
        // None, v1_2, v2_0
        private string parseTPMType(string sCfgFile, string sVMName)
        {
            XmlDocument xml_doc = parseConfigFile(sCfgFile, sVMName);

            // The path starts at the document root, so a file without this element yields "None".
            var nodeTPM = xml_doc.SelectSingleNode(@"VirtualBox/Machine/Hardware/TrustedPlatformModule");

            var tpmtype = "None";
            if (nodeTPM != null)
            {

                // Maps the config's TPM type values to the strings stored in DicVMInfo["tpm"].
                var dicType = new Dictionary<string, string>
                            {
                                {"None","None"},
                                {"v1_2","1.2"},
                                {"v2_0","2.0"}
                                     
                            };
                var gottpmtype = nodeTPM.Attributes[@"type"].Value;
                // A type value not in the table is reported as "None", the same as a VM without a
                // TPM element.
                tpmtype = dicType.ContainsKey(gottpmtype) ? dicType[gottpmtype] : @"None";
            }

            return tpmtype;
        }


        #endregion



    }

    
    #endregion
}
