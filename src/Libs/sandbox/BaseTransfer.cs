using System.IO;

namespace SbxWizard.Libs.sandbox
{
    /// <summary>
    /// Files in the log folder that receive the guest's output, shared or named after VMName.
    /// </summary>
    public class BaseTransfer
    {
        public static string OuputFileLocation
        {
            get { return Path.Combine(Report.LogPath, "output.txt"); }
        }

        public string VMName { get; set; }

        public string SpecifiedOuputFileLocation
        {
            get { return Path.Combine(Report.LogPath, VMName + "_output.txt"); }
        }

        public string SpecifiedDebugFileLocation
        {
            get { return Path.Combine(Report.LogPath, VMName + "_debug.txt"); }
        }
    }
}
