using System;
using System.IO;

namespace SbxWizard.Libs.sandbox
{
    public class Serialport : BaseTransfer
    {
        public Serialport()
        {
            File.WriteAllText(OuputFileLocation, String.Empty); // Empty current data.
        }

        public Serialport(String VMName)
        {
            this.VMName = VMName;
            File.WriteAllText(SpecifiedOuputFileLocation, String.Empty); // Empty current data.
        }
    }
}
