/*
 * Base for running VirtualBox command-line tools. It resolves a tool's path from the VirtualBox
 * install directory, taken from an explicit VBoxHome or from the registry. It also wraps the
 * inherited process runner with a cancel flag and retries. Run retries until exit code 0 and kills
 * the VBoxSVC service after a timeout; run makes a single attempt with a caller-chosen limit.
 * IsCancel is static, so one request cancels the next command from any instance and is cleared as
 * it is consumed.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using SbxWizard.Libs.virtualbox.VBoxExcepstion;
using log4net;
using Microsoft.Win32;
using System.IO;

namespace SbxWizard.Libs.virtualbox
{
    public class VBoxAPI : API
    {
        private static readonly ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The retry loop runs from 0 to C_RETRY inclusive, so a value of 2 gives three attempts.
        /// </summary>
        public const int C_RETRY = 2;
        private string vboxhome = string.Empty;


        public virtual string CommandName { get; set; }
        public static bool IsCancel { get; set; }

        public static void Terminal()
        {
            try
            {
                // Kills every process named VBoxSVC. A failure is logged, not thrown, and ends the
                // loop, leaving the rest running.
                Process[] processes = Process.GetProcessesByName("VBoxSVC");
                _log.Warn("Kill VBoxSVC...................");
                foreach (Process p in processes)
                {
                    p.Kill();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Kill VBoxSVC failed:" + ex.Message);
            }
        }

        public string VBoxHome
        {
            get
            {
                // An explicitly set value wins. Otherwise InstallDir is read from HKLM on every
                // access without being stored, and a missing key yields an empty string, so
                // CommandPath becomes CommandName alone.
                if (!string.IsNullOrEmpty(vboxhome))
                    return vboxhome;

                string vbox_home = string.Empty;
                string keyName = @"SOFTWARE\Oracle\VirtualBox";
                RegistryKey hkml = Registry.LocalMachine;
                using (RegistryKey software = hkml.OpenSubKey(keyName))
                {
                    if (software != null)
                    {
                        vbox_home = software.GetValue("InstallDir").ToString();
                    }
                }
                return vbox_home;
            }
            set { vboxhome = value; }
        }

        public string CommandPath
        {
            get { return Path.Combine(VBoxHome, CommandName); }
        }

        public bool isExist()
        {
            return File.Exists(CommandPath);
        }

        public int Run(Action<string> output, string exe, params string[] args)
        {
            int r = -1;
            // Before each attempt a pending cancel is consumed and thrown. Attempts stop at the
            // first exit code of 0. For example, codes 1 then 0 return 0 after two attempts, and
            // three nonzero codes return the third.
            for (int i = 0; i <= C_RETRY; i++)
            {
                try
                {
                    if (IsCancel)
                    {
                        IsCancel = false;
                        throw new VBoxCancelException(string.Format("Recieve a cancel request, stop command {0} {1}\n", exe, string.Join(" ",args)));
                    }
                    
                    //Time limit must larger than 0, so set to 1
                    r = base.Run(output, exe, 1, args);
                    // On a timeout the VirtualBox service is killed before the next attempt.
                    if (r == CMD_TIMEOUT)
                    {
                        Terminal();
                    }
                    //some error occur and succeed in retry, break
                    if (r == 0) break;

                }
                catch (Exception)
                {
                    throw;
                }
            }
            return r;
        }

        public int run(Action<string> output, string exe, int timespan,params string[] args)
        {
            int r = -1;
            try
            {
                // Same cancel handling as Run, but timespan is passed through and there is only
                // one attempt.
                if (IsCancel)
                {
                    IsCancel = false;
                    throw new VBoxCancelException(string.Format("Recieve a cancel request, stop command {0} {1}\n", exe, string.Join(" ", args)));
                }

                r = base.Run(output, exe, timespan, args);

            }
            catch (Exception)
            {
                throw;
            }
            return r;
        }
    }
}
