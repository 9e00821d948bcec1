using System;

namespace SbxWizard.Libs.sandbox
{
    public class ProgressArgs : System.EventArgs
    {
        public int iPercentage { get; set; }
        public String szMsg { get; set; }

        public ProgressArgs(int percentage)
        {
            iPercentage = percentage;
            szMsg = null;
        }
        public ProgressArgs(string message)
        {
            iPercentage = -1;
            this.szMsg = message;
        }
        public ProgressArgs(int percentage, string message)
        {
            iPercentage = percentage;
            this.szMsg = message;
        }
    }
}
