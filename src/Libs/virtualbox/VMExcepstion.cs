using System;

namespace SbxWizard.Libs.virtualbox.VMExcepstion
{
    /// <summary>
    /// The VM or its guest failed a sandbox check; the message is shown to the user.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// A tool outside VirtualBox and the wizard failed.
    /// </summary>
    public class ThirdPartyException : Exception
    {
        public ThirdPartyException(string message)
            : base(message)
        {
        }
    }
}
