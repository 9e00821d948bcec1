/*
 * Finds helper executables and ISO images in a "plugin" folder under the current working
 * directory, creating that folder on demand. Two helpers are run through the inherited process
 * runners. The ISO path properties do not check that the file exists, while the two executable
 * properties throw FileNotFoundException when theirs is missing. A nonzero exit code becomes a
 * VBoxManageException.
 */
using System;
using System.IO;
using SbxWizard.Resources;
using SbxWizard.Libs.virtualbox.VBoxExcepstion;

namespace SbxWizard.Libs.virtualbox
{
    public class Plugin : VBoxAPI
    {
        public static string PluginPath
        {
            get
            {
                // The path is based on the current working directory, not the executable's
                // location, so changing the working directory changes every path below. The folder
                // is created on any access that finds it missing.
                string aifpac_path = Directory.GetCurrentDirectory();
                string plugin_path = Path.Combine(aifpac_path, "plugin");
                if (!Directory.Exists(plugin_path))
                {
                    Directory.CreateDirectory(plugin_path);
                }
                return plugin_path;
            }
        }

        public static string PrecheckISOFile
        {
            get { return Path.Combine(PluginPath, "SandboxPrecheckTool.iso"); }
        }

        public static string ValidationLinuxISOFile
        {
            get { return Path.Combine(PluginPath, "SandboxLinuxValidationTool.iso"); }
        }

        public static string ValidationISOFile
        {
            get { return Path.Combine(PluginPath, "SandboxValidationTool.iso"); }
        }

        public static string ActivationISOFile
        {
            get { return Path.Combine(PluginPath, "SandboxActivationTool.iso"); }
        }

        public static string FixOVAExeFile
        {
            get
            {
                string fixova_path = Path.Combine(PluginPath, "fixova.exe");
                if(!File.Exists(fixova_path))
                    throw new FileNotFoundException("OVA convertor not found");
                return fixova_path;
            }
        }

        public static string DDDWrapper
        {
            get {
                string wrapper_path = Path.Combine(PluginPath, "package_wrapper.exe");
                if (!File.Exists(wrapper_path))
                    throw new FileNotFoundException("ddd wrapper not found");
                return wrapper_path;
            }
        }

        public void ConvertOVAtoOlder(string ovafile)
        {
            try
            {
                string[] argv = { "-g", ovafile };

                // This uses VBoxAPI.Run, which retries up to three times and returns the last exit
                // code. A missing fixova.exe throws before anything runs.
                int ret = Run(null, FixOVAExeFile, argv);
                if (ret != 0)
                {
                    throw new VBoxManageException(string.Format("Failed to fix ova {0}", ovafile));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void WrapperDDDImage(string ovafile, string targetfolder, string jsonfile) {
            try {
                string[] argv = { "--type", "3", "--config", jsonfile, "--file_path", ovafile, "--dest_path", targetfolder };

                // The int argument means VBoxAPI's params overload cannot apply, so this binds to
                // the inherited runner. It makes one attempt with a limit of 20, without retry and
                // without the IsCancel check.
                int ret = base.Run(null, DDDWrapper, 20, argv);
                if (ret != 0) {
                    throw new VBoxManageException(string.Format("Failed to wrapper ova {0}",ovafile));
                }
            } catch (Exception ex) {
                throw ex;
            }
        }
    }
}
